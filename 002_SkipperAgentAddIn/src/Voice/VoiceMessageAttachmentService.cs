/*
 * Attaches a voice capture to the unsent reply open in an Outlook window and reports the attached
 * file's name and MIME type. AttachLatestToReply first checks the capture with the attachment
 * policy and finds the reply, throwing VoiceMessageAttachmentException with a failure kind when
 * either is missing. It then writes the audio into a fresh temporary folder, as MP3 when
 * conversion succeeds and as the raw capture otherwise. It attaches that file by value and always
 * deletes the folder afterwards.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using Skipper.Agent.AddIn.Audio;
using Skipper.Agent.Core;
using Exception = System.Exception;

namespace Skipper.Agent.AddIn.Outlook
{
    internal sealed class VoiceMessageAttachmentResult
    {
        public string FileName { get; set; }

        public string MimeType { get; set; }
    }

    /// <summary>
    /// Carries a Kind so callers can tell a missing capture from a missing reply without parsing
    /// the message.
    /// </summary>
    internal sealed class VoiceMessageAttachmentException : Exception
    {
        public VoiceMessageAttachmentException(VoiceMessageAttachmentFailureKind kind, string message)
            : base(message)
        {
            Kind = kind;
        }

        public VoiceMessageAttachmentFailureKind Kind { get; }
    }

    /// <summary>
    /// Attaches the last voice capture to the reply open in the window: the compose inspector's
    /// mail or the explorer's inline response. The WAV capture is sent as MP3 when it converts,
    /// otherwise as WAV. Must run on the Outlook UI thread.
    /// </summary>
    internal sealed class VoiceMessageAttachmentService
    {
        /// <summary>
        /// One converter per service instance, reused by every call.
        /// </summary>
        private readonly MediaFoundationMp3VoiceMessageConverter mp3Converter = new MediaFoundationMp3VoiceMessageConverter();

        public VoiceMessageAttachmentResult AttachLatestToReply(object window, VoiceCaptureResult capture, string fileNamePrefix)
        {
            if (!VoiceMessageAttachmentPolicy.CanOffer(capture))
            {
                throw new VoiceMessageAttachmentException(VoiceMessageAttachmentFailureKind.NoCapture, "No voice capture is available.");
            }

            MailItem reply = ResolveOpenReply(window);
            if (reply == null)
            {
                throw new VoiceMessageAttachmentException(VoiceMessageAttachmentFailureKind.NoCurrentMessage, "No reply is open in this window.");
            }

            // A fresh GUID folder per call keeps concurrent attachments apart, and lets the
            // finally block delete the whole folder without touching other files.
            string directory = Path.Combine(Path.GetTempPath(), "Skipper.Agent", "VoiceMessages", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            try
            {
                string mimeType = "audio/mpeg";
                // The name is built for MP3 first and rebuilt below with the fallback MIME type,
                // so the name always follows the format actually written.
                string fileName = VoiceMessageAttachmentPolicy.BuildFileName(DateTime.UtcNow, mimeType, fileNamePrefix);
                string path = Path.Combine(directory, fileName);
                // The converter's failure detail is discarded; any failure means the raw capture
                // bytes are attached instead.
                if (!mp3Converter.TryConvertWaveToMp3(capture.AudioBytes, path, out _))
                {
                    // The capture's own MIME type is used when it has one.
                    mimeType = string.IsNullOrWhiteSpace(capture.MimeType) ? "audio/wav" : capture.MimeType;
                    fileName = VoiceMessageAttachmentPolicy.BuildFileName(DateTime.UtcNow, mimeType, fileNamePrefix);
                    path = Path.Combine(directory, fileName);
                    File.WriteAllBytes(path, capture.AudioBytes);
                }

                // Outlook copies the file into the item, so the temporary file can go afterwards.
                reply.Attachments.Add(path, OlAttachmentType.olByValue, Type.Missing, fileName);
                return new VoiceMessageAttachmentResult { FileName = fileName, MimeType = mimeType };
            }
            finally
            {
                // IO and access errors during cleanup are swallowed, so they neither mask an
                // exception from the attach nor fail a successful one. Other exception types still
                // propagate.
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static MailItem ResolveOpenReply(object window)
        {
            // An Inspector gives its current item and an Explorer its inline response. Any other
            // window object, or an item that is not a MailItem, yields null.
            MailItem item = window is Inspector inspector
                ? inspector.CurrentItem as MailItem
                : (window as Explorer)?.ActiveInlineResponse as MailItem;
            // A sent item counts as no reply, so nothing is attached to a message that has already
            // gone.
            return item != null && !item.Sent ? item : null;
        }
    }
}
