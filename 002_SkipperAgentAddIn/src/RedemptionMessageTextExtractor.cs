/*
 * Extracts text from Outlook .msg files through Redemption. A file may be read straight from a
 * path, or taken from a ZIP entry that is first copied to a temporary file. Each call creates its
 * own Redemption session. Every COM object it obtains is released in finally blocks, innermost
 * first. Message properties are read one at a time through SafeGet into an
 * OutlookPromptMessageData snapshot. EmbeddedMessageTextFormatter turns that snapshot into text,
 * and TextExtractionResultFactory pages it by start character and maximum length. Failures come
 * back as unsuccessful results with detected type "msg" rather than as exceptions, apart from
 * argument checks and unexpected ZIP I/O errors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Redemption;
using Skipper.Agent.AddIn.Outlook;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;

namespace Skipper.Agent.AddIn
{
    internal sealed class RedemptionMessageTextExtractor
    {
        /// <summary>
        /// Called once per extraction. It may return null, and callers treat null as Redemption
        /// being unavailable.
        /// </summary>
        private readonly Func<RDOSession> createRedemptionSession;
        private readonly EmbeddedMessageTextFormatter embeddedMessageTextFormatter;

        /// <summary>
        /// The lambda reads Globals.ThisAddIn at each extraction, not at construction, so this
        /// instance can be created before the add-in is ready.
        /// </summary>
        public RedemptionMessageTextExtractor()
            : this(
                () => Globals.ThisAddIn?.CreateRedemptionSession(),
                new EmbeddedMessageTextFormatter())
        {
        }

        /// <summary>
        /// Both dependencies must be non-null. The factory itself may still return null sessions.
        /// </summary>
        internal RedemptionMessageTextExtractor(
            Func<RDOSession> createRedemptionSession,
            EmbeddedMessageTextFormatter embeddedMessageTextFormatter)
        {
            this.createRedemptionSession = createRedemptionSession ?? throw new ArgumentNullException(nameof(createRedemptionSession));
            this.embeddedMessageTextFormatter = embeddedMessageTextFormatter ?? throw new ArgumentNullException(nameof(embeddedMessageTextFormatter));
        }

        /// <summary>
        /// With no entry path, the source must have a .msg extension. With an entry path, the
        /// source must be a .zip and the entry a .msg, compared case-insensitively. For example,
        /// "mail.zip" with "in/a.MSG" gives true, and "mail.msg" with "a.msg" gives false.
        /// </summary>
        public bool CanExtract(string sourceName, string archiveEntryPath)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(archiveEntryPath))
            {
                return IsMsgFileName(sourceName);
            }

            return IsZipFileName(sourceName) && IsMsgFileName(archiveEntryPath);
        }

        /// <summary>
        /// Whitespace-only names count as missing and throw. For a plain .msg file, sourceName is
        /// used as both the source name and the resolved name, and fullOuterPath is opened
        /// directly.
        /// </summary>
        public TextExtractionResult ExtractFromPath(
            string sourceName,
            string fullOuterPath,
            string archiveEntryPath,
            int startChar,
            int maxCharacters)
        {
            if (string.IsNullOrWhiteSpace(sourceName))
            {
                throw new ArgumentNullException(nameof(sourceName));
            }

            if (string.IsNullOrWhiteSpace(fullOuterPath))
            {
                throw new ArgumentNullException(nameof(fullOuterPath));
            }

            if (string.IsNullOrWhiteSpace(archiveEntryPath))
            {
                return this.ExtractMsgFile(sourceName, sourceName, fullOuterPath, startChar, maxCharacters);
            }

            return this.ExtractMsgZipEntry(sourceName, fullOuterPath, archiveEntryPath, startChar, maxCharacters);
        }

        /// <summary>
        /// Public so that a caller holding a snapshot from TryCaptureEmbeddedMessageSnapshot can
        /// build a paged result without any file.
        /// </summary>
        public TextExtractionResult CreateTextResult(
            string sourceName,
            string resolvedName,
            OutlookPromptMessageData messageData,
            int startChar,
            int maxCharacters)
        {
            string bodyText = this.embeddedMessageTextFormatter.Format(messageData);
            return TextExtractionResultFactory.CreateTextResult(
                sourceName,
                resolvedName,
                "msg",
                bodyText,
                startChar,
                maxCharacters);
        }

        /// <summary>
        /// Returns null on every unsuccessful path: no session, an object that is not an
        /// RDOAttachment, no embedded message, or an exception, which is logged only at debug
        /// level. The Outlook attachment passed in is not released here.
        /// </summary>
        public OutlookPromptMessageData TryCaptureEmbeddedMessageSnapshot(Microsoft.Office.Interop.Outlook.Attachment attachment)
        {
            RDOSession rdoSession = null;
            IRDOSession irdoSession = null;
            RDOAttachment rdoAttachment = null;
            RDOMail embeddedMessage = null;
            try
            {
                rdoSession = this.createRedemptionSession();
                irdoSession = rdoSession;
                if (irdoSession == null)
                {
                    return null;
                }

                rdoAttachment = irdoSession.GetRDOObjectFromOutlookObject(attachment, Type.Missing) as RDOAttachment;
                if (rdoAttachment == null)
                {
                    return null;
                }

                embeddedMessage = SafeGet(() => rdoAttachment.EmbeddedMsg);
                // CreateMessageData copies every field into managed values before the finally
                // block releases the COM objects, so the returned snapshot stays usable.
                return embeddedMessage == null ? null : CreateMessageData(embeddedMessage);
            }
            catch (Exception ex)
            {
                API.Logger?.Debug(ex, "Embedded-message attachment snapshot failed; falling back to file extraction.");
                return null;
            }
            finally
            {
                ReleaseComObject(embeddedMessage);
                ReleaseComObject(rdoAttachment);
                ReleaseComObject(rdoSession);
            }
        }

        /// <summary>
        /// Every failure, including exceptions, becomes a failure result. An exception's message is
        /// passed on as the error text.
        /// </summary>
        private TextExtractionResult ExtractMsgFile(
            string sourceName,
            string resolvedName,
            string msgFilePath,
            int startChar,
            int maxCharacters)
        {
            RDOSession rdoSession = null;
            IRDOSession irdoSession = null;
            RDOMail message = null;
            try
            {
                rdoSession = this.createRedemptionSession();
                irdoSession = rdoSession;
                if (irdoSession == null)
                {
                    return CreateFailure(sourceName, resolvedName, "MSG extraction is not available because Redemption is not initialized.");
                }

                // The false argument asks Redemption to open the existing file, not to create one.
                message = irdoSession.GetMessageFromMsgFile(msgFilePath, false);
                if (message == null)
                {
                    return CreateFailure(sourceName, resolvedName, "The MSG file could not be opened.");
                }

                OutlookPromptMessageData messageData = CreateMessageData(message);
                return this.CreateTextResult(sourceName, resolvedName, messageData, startChar, maxCharacters);
            }
            catch (Exception ex)
            {
                API.Logger?.Error(ex, "MSG extraction failed. Source={0}, Resolved={1}.", sourceName, resolvedName);
                return CreateFailure(sourceName, resolvedName, ex.Message);
            }
            finally
            {
                // The message is released before the session that produced it.
                ReleaseComObject(message);
                ReleaseComObject(rdoSession);
            }
        }

        /// <summary>
        /// GetMessageFromMsgFile needs a file path, so the entry is copied into a fresh GUID-named
        /// folder under the temp path. Only InvalidDataException is caught. Other I/O errors, such
        /// as a missing ZIP, propagate, but only after the finally block has removed the temporary
        /// file and folder.
        /// </summary>
        private TextExtractionResult ExtractMsgZipEntry(
            string sourceName,
            string zipFilePath,
            string archiveEntryPath,
            int startChar,
            int maxCharacters)
        {
            string tempDirectoryPath = null;
            string tempMsgPath = null;

            try
            {
                string normalizedEntryPath = TextExtractionRequestPathParser.NormalizeArchiveEntryPath(archiveEntryPath);

                using (FileStream zipFileStream = File.Open(zipFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (ZipArchive archive = new ZipArchive(zipFileStream, ZipArchiveMode.Read, leaveOpen: false))
                {
                    // Both sides are normalized and compared case-insensitively, so slash style
                    // and letter case do not prevent a match. The first match wins.
                    ZipArchiveEntry entry = archive.Entries.FirstOrDefault(candidate =>
                        string.Equals(
                            TextExtractionRequestPathParser.NormalizeArchiveEntryPath(candidate?.FullName),
                            normalizedEntryPath,
                            StringComparison.OrdinalIgnoreCase));

                    if (entry == null)
                    {
                        return CreateFailure(sourceName, normalizedEntryPath, "The requested ZIP entry was not found.");
                    }

                    // Directory entries in a ZIP have an empty Name, because their full name ends
                    // in a separator.
                    if (string.IsNullOrWhiteSpace(entry.Name))
                    {
                        return CreateFailure(sourceName, normalizedEntryPath, "The requested ZIP entry is a directory, not a file.");
                    }

                    tempDirectoryPath = Path.Combine(Path.GetTempPath(), "Skipper.Agent", "MsgExtraction", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDirectoryPath);
                    // Only the last path segment is kept, so the copy always sits directly inside
                    // the unique folder.
                    tempMsgPath = Path.Combine(tempDirectoryPath, Path.GetFileName(entry.Name));

                    using (Stream entryStream = entry.Open())
                    using (FileStream tempOutputStream = File.Create(tempMsgPath))
                    {
                        entryStream.CopyTo(tempOutputStream);
                    }
                }

                // The archive and entry streams are closed by this point, so the temporary file is
                // complete. The resolved name is the normalized entry path rather than the
                // temporary path.
                return this.ExtractMsgFile(
                    sourceName,
                    TextExtractionRequestPathParser.NormalizeArchiveEntryPath(archiveEntryPath),
                    tempMsgPath,
                    startChar,
                    maxCharacters);
            }
            catch (InvalidDataException)
            {
                // Uses the raw entry path, because normalization may not have completed when the
                // archive failed to open.
                return CreateFailure(sourceName, archiveEntryPath, "The ZIP archive could not be opened.");
            }
            finally
            {
                TryDeleteFile(tempMsgPath);
                TryDeleteDirectory(tempDirectoryPath);
            }
        }

        /// <summary>
        /// Each property is read on its own, so a failing getter leaves only that field empty. A
        /// failed date read yields default(DateTime), which FormatDateTime turns into null when
        /// OutlookDateTimeValue rejects it.
        /// </summary>
        private static OutlookPromptMessageData CreateMessageData(RDOMail message)
        {
            RDOAttachments attachments = null;
            try
            {
                attachments = SafeGet(() => message.Attachments);
                OutlookPromptMessageData messageData = new OutlookPromptMessageData
                {
                    ItemKind = "Outlook message file",
                    EntryId = SafeGet(() => message.EntryID),
                    Subject = SafeGet(() => message.Subject),
                    MessageClass = SafeGet(() => message.MessageClass),
                    SenderDisplayName = SafeGet(() => message.SenderName),
                    SenderSmtpAddress = SafeGet(() => message.SenderEmailAddress),
                    To = SafeGet(() => message.To),
                    Cc = SafeGet(() => message.CC),
                    Bcc = SafeGet(() => message.BCC),
                    SentOn = FormatDateTime(SafeGet(() => message.SentOn)),
                    ReceivedTime = FormatDateTime(SafeGet(() => message.ReceivedTime)),
                    BodyText = NormalizeBody(SafeGet(() => message.Body))
                };

                PopulateAttachmentDetails(messageData, attachments);
                // PopulateAttachmentDetails takes ownership of the collection and releases it.
                // Clearing the local stops the finally block from releasing it twice, while an
                // earlier exception still gets it released there.
                attachments = null;
                return messageData;
            }
            finally
            {
                ReleaseComObject(attachments);
            }
        }

        /// <summary>
        /// Releases the collection on every path, including a null target. A missing count counts
        /// as 0. At most 20 names are read, and blank names count as omitted. For example, 25
        /// attachments with 2 unnamed among the first 20 give AttachmentCount 25, 18 names and
        /// OmittedAttachmentCount 7.
        /// </summary>
        private static void PopulateAttachmentDetails(OutlookPromptMessageData target, RDOAttachments attachments)
        {
            if (target == null)
            {
                ReleaseComObject(attachments);
                return;
            }

            try
            {
                int totalCount = SafeGet(() => attachments?.Count) ?? 0;
                target.AttachmentCount = totalCount;

                int actualCount = Math.Min(totalCount, 20);
                // Redemption collections are indexed from 1.
                for (int index = 1; index <= actualCount; index++)
                {
                    RDOAttachment attachment = null;
                    try
                    {
                        attachment = SafeGet(() => attachments[index]);
                        string fileName = SafeGet(() => attachment?.FileName);
                        if (!string.IsNullOrWhiteSpace(fileName))
                        {
                            target.AttachmentNames.Add(fileName.Trim());
                        }
                    }
                    finally
                    {
                        // Each item is released within its own iteration, so only one attachment
                        // is held at a time.
                        ReleaseComObject(attachment);
                    }
                }

                target.OmittedAttachmentCount = Math.Max(0, totalCount - target.AttachmentNames.Count);
            }
            finally
            {
                ReleaseComObject(attachments);
            }
        }

        /// <summary>
        /// Path.GetExtension looks only at the last extension, so "a.msg.zip" is not treated as a
        /// .msg file.
        /// </summary>
        private static bool IsMsgFileName(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName ?? string.Empty), ".msg", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsZipFileName(string fileName)
        {
            return string.Equals(Path.GetExtension(fileName ?? string.Empty), ".zip", StringComparison.OrdinalIgnoreCase);
        }

        private static TextExtractionResult CreateFailure(string sourceName, string resolvedName, string errorMessage)
        {
            return new TextExtractionResult
            {
                Success = false,
                SourceName = sourceName,
                ResolvedName = resolvedName,
                DetectedType = "msg",
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// CRLF is replaced first so that it becomes a single LF instead of two. A null or
        /// whitespace-only body becomes null.
        /// </summary>
        private static string NormalizeBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            return body.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        }

        private static string FormatDateTime(DateTime value)
        {
            if (!OutlookDateTimeValue.IsValid(value))
            {
                return null;
            }

            // The round-trip "O" format keeps the full precision and any offset, independent of
            // the user's culture.
            return value.ToString("O", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Swallows every exception, including COM errors, and returns default: null for references
        /// and nullable values, and MinValue for DateTime.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            if (getter == null)
            {
                return default(T);
            }

            try
            {
                return getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// Best-effort cleanup. Errors are ignored so that the finally block in ExtractMsgZipEntry
        /// never replaces the result with an exception.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                {
                    // A recursive delete also removes the extracted file if the earlier file
                    // delete failed silently.
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Skips null and non-COM objects and ignores any release error.
        /// </summary>
        private static void ReleaseComObject(object comObject)
        {
            try
            {
                if (comObject != null && Marshal.IsComObject(comObject))
                {
                    Marshal.ReleaseComObject(comObject);
                }
            }
            catch (InvalidComObjectException)
            {
            }
            catch
            {
            }
        }
    }
}
