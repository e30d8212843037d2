/*
 * Writes Markdown content into an Outlook compose draft through the draft's Word editor. Markdown
 * becomes an HTML fragment, which is wrapped in a full UTF-8 HTML page, written to a uniquely
 * named temp file and loaded with Word's file insertion. The content goes either into the
 * bookmarked generated region or in place of the current selection. Exact-text edits are limited
 * to the bookmarked region, or else to the leading compose text before quoted reply content.
 * Ranges, Find objects, selections and editor documents held in locals are released in finally
 * blocks, temp files are deleted there, and diagnostic helpers swallow COM errors so logging
 * cannot raise a second failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Skipper.Agent.AddIn.Utils;
using Skipper.Agent.Core;
using Word = Microsoft.Office.Interop.Word;

namespace Skipper.Agent.AddIn.Outlook
{
    using Outlook = Microsoft.Office.Interop.Outlook;

    internal static partial class DraftBodyEditor
    {
        /// <summary>
        /// Names of the bookmarks that bound the generated region; ReplaceExactTextInActiveDraft
        /// checks both to pick its search scope, and DescribeGeneratedRangeState reports whether
        /// each exists.
        /// </summary>
        internal const string GeneratedContentStartBookmark = "SkipperGeneratedStart";
        internal const string GeneratedContentEndBookmark = "SkipperGeneratedEnd";
        /// <summary>
        /// Outlook's bookmarks for the automatic signature and the quoted original message;
        /// TryFindQuotedReplyBoundary turns them into candidate positions for where the user's
        /// compose text ends.
        /// </summary>
        private const string OutlookAutoSignatureBookmark = "_MailAutoSig";
        private const string OutlookOriginalContentBookmark = "_MailOriginal";

        /// <summary>
        /// First write into a new draft: gets the MailItem's inspector and writes with
        /// requireExistingRange false. The subject is read through SafeGet, so a COM failure while
        /// building the log line gives an empty subject instead of an exception.
        /// </summary>
        public static void InsertGeneratedContent(Outlook.MailItem draft, string bodyMarkdown)
        {
            if (draft == null)
            {
                throw new ArgumentNullException("draft");
            }

            API.Logger?.Info("DraftBodyEditor.InsertGeneratedContent starting. Subject='{0}', BodyMarkdownLength={1}.", SafeGet(() => draft.Subject) ?? string.Empty, bodyMarkdown?.Length ?? 0);

            var inspector = draft.GetInspector;
            if (inspector == null)
            {
                throw new InvalidOperationException("Outlook did not expose an Inspector for the compose draft.");
            }

            WriteGeneratedContent(inspector, bodyMarkdown, requireExistingRange: false);
        }

        /// <summary>
        /// Rewrites the generated region of an open compose window, passing requireExistingRange
        /// true down to ReplaceGeneratedRange.
        /// </summary>
        public static void ReplaceGeneratedContent(Outlook.Inspector inspector, string bodyMarkdown)
        {
            WriteGeneratedContent(inspector, bodyMarkdown, requireExistingRange: true);
        }

        /// <summary>
        /// Gets the Word document behind the inspector and hands it to the document overload. The
        /// catch wraps that call too, so any failure, including one during insertion, is logged
        /// with the window handle and rethrown unchanged. The finally releases the document whether
        /// the write succeeded or not.
        /// </summary>
        private static void WriteGeneratedContent(Outlook.Inspector inspector, string bodyMarkdown, bool requireExistingRange)
        {
            if (inspector == null)
            {
                throw new ArgumentNullException("inspector");
            }

            Word.Document document = null;

            try
            {
                // TryGetInspectorHandle never throws and gives null when there is no handle, which
                // is logged as an empty string.
                API.Logger?.Info("DraftBodyEditor.WriteGeneratedContent resolving Word editor. RequireExistingRange={0}, InspectorHandle={1}.", requireExistingRange, TryGetInspectorHandle(inspector)?.ToString() ?? string.Empty);
                document = inspector.WordEditor as Word.Document;
                if (document == null)
                {
                    throw new InvalidOperationException("Outlook did not expose a Word editor for the compose draft.");
                }

                WriteGeneratedContent(document, bodyMarkdown, requireExistingRange);
            }
            catch (Exception ex)
            {
                API.Logger?.Warn(ex, "DraftBodyEditor.WriteGeneratedContent failed while resolving the Word editor. RequireExistingRange={0}, InspectorHandle={1}.", requireExistingRange, TryGetInspectorHandle(inspector)?.ToString() ?? string.Empty);
                throw;
            }
            finally
            {
                ReleaseComObject(document);
            }
        }

        public static void ReplaceGeneratedContent(Word.Document document, string bodyMarkdown)
        {
            WriteGeneratedContent(document, bodyMarkdown, requireExistingRange: true);
        }

        /// <summary>
        /// Converts the Markdown, writes the wrapped HTML to a temp file named with a 32-hex-digit
        /// GUID so concurrent writes never share a path, and passes the path to
        /// ReplaceGeneratedRange. UTF8Encoding(true) writes a byte order mark, so both the BOM and
        /// the meta charset declare UTF-8 to the importer.
        /// </summary>
        private static void WriteGeneratedContent(Word.Document document, string bodyMarkdown, bool requireExistingRange)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            string tempHtmlPath = null;

            try
            {
                var bodyFragmentHtml = MarkdownHtmlFragmentConverter.Convert(bodyMarkdown);
                tempHtmlPath = Path.Combine(Path.GetTempPath(), "skipper-draft-" + Guid.NewGuid().ToString("N") + ".html");
                var wrappedHtml = BuildWrappedHtmlDocument(bodyFragmentHtml);
                File.WriteAllText(tempHtmlPath, wrappedHtml, new System.Text.UTF8Encoding(true));
                // Logs the state before insertion; DocumentLengthBefore is -1 when the document
                // content could not be fetched.
                API.Logger?.Info("DraftBodyEditor prepared HTML for Word insertion. RequireExistingRange={0}, BodyMarkdownLength={1}, BodyFragmentHtmlLength={2}, WrappedHtmlLength={3}, TempHtmlPath='{4}', ExistingBookmarks={5}, DocumentLengthBefore={6}.",
                    requireExistingRange,
                    bodyMarkdown?.Length ?? 0,
                    bodyFragmentHtml?.Length ?? 0,
                    wrappedHtml.Length,
                    tempHtmlPath,
                    DescribeGeneratedRangeState(document),
                    SafeGetDocumentLength(document));

                ReplaceGeneratedRange(document, tempHtmlPath, requireExistingRange);
            }
            catch (Exception ex)
            {
                API.Logger?.Warn(ex, "DraftBodyEditor.WriteGeneratedContent failed during Word insertion. RequireExistingRange={0}, BodyMarkdownLength={1}, ExistingBookmarks={2}, DocumentLengthAtFailure={3}.",
                    requireExistingRange,
                    bodyMarkdown?.Length ?? 0,
                    DescribeGeneratedRangeState(document),
                    SafeGetDocumentLength(document));
                throw;
            }
            finally
            {
                // Runs on success and on failure. If the exception came before the path was built,
                // the path is still null and TryDeleteTempFile returns at once.
                TryDeleteTempFile(tempHtmlPath);
            }
        }

        /// <summary>
        /// Inspector overload of exact replacement: checks arguments, gets the Word document, and
        /// releases it after the document overload returns or throws.
        /// </summary>
        public static int ReplaceTextInGeneratedContent(Outlook.Inspector inspector, string oldText, string newText)
        {
            if (inspector == null)
            {
                throw new ArgumentNullException("inspector");
            }

            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            Word.Document document = null;

            try
            {
                document = inspector.WordEditor as Word.Document;
                if (document == null)
                {
                    throw new InvalidOperationException("Outlook did not expose a Word editor for the compose draft.");
                }

                return ReplaceTextInGeneratedContent(document, oldText, newText);
            }
            finally
            {
                ReleaseComObject(document);
            }
        }

        public static int ReplaceTextInGeneratedContent(Word.Document document, string oldText, string newText)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (oldText == null)
            {
                throw new ArgumentNullException("oldText");
            }

            // Word stores a paragraph break as a single '\r' in range text, so "a\r\nb" becomes
            // "a\rb" here; otherwise multi-line text could never match. A null newText becomes
            // empty, so the match is deleted.
            oldText = NormalizeLineBreaksForWord(oldText);
            newText = NormalizeLineBreaksForWord(newText ?? string.Empty);

            // The replacement stays inside the generated bookmark range when it exists, and
            // otherwise falls back to the leading compose content before Outlook's quoted
            // reply/original message block.
            return ReplaceExactTextInActiveDraft(document, oldText, newText);
        }

        /// <summary>
        /// Takes a snapshot of the selection plus up to surroundingCharacterCount characters on
        /// each side. For example, a selection at 200..210 with the default 120 reads before-text
        /// 80..200 and after-text 210..330, clamped at 0 and at the document's text length. All
        /// three texts are normalized to '\n' line breaks.
        /// </summary>
        public static DraftSelectionContext ReadSelectionContext(Word.Document document, int surroundingCharacterCount = 120)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (surroundingCharacterCount < 0)
            {
                throw new ArgumentOutOfRangeException("surroundingCharacterCount");
            }

            Word.Selection selection = null;
            Word.Range selectionRange = null;
            Word.Range beforeRange = null;
            Word.Range afterRange = null;

            try
            {
                selection = document.Application?.Selection;
                selectionRange = selection?.Range;
                if (selectionRange == null)
                {
                    throw new InvalidOperationException("No active Word selection is available in the compose draft.");
                }

                var selectionStart = selectionRange.Start;
                var selectionEnd = selectionRange.End;
                // The length comes from the text of the whole content; a -1 failure code is raised
                // to 0.
                var documentLength = Math.Max(0, SafeGetDocumentLength(document));
                var beforeStart = Math.Max(0, selectionStart - surroundingCharacterCount);
                var afterEnd = Math.Min(documentLength, selectionEnd + surroundingCharacterCount);

                beforeRange = document.Range(beforeStart, selectionStart);
                afterRange = document.Range(selectionEnd, afterEnd);

                var snapshot = new DraftSelectionContext
                {
                    SelectionStart = selectionStart,
                    SelectionEnd = selectionEnd,
                    IsCollapsed = selectionStart == selectionEnd,
                    SelectedText = NormalizeSelectionSnapshotText(SafeGetRangeText(selectionRange)),
                    BeforeText = NormalizeSelectionSnapshotText(SafeGetRangeText(beforeRange)),
                    AfterText = NormalizeSelectionSnapshotText(SafeGetRangeText(afterRange))
                };

                // The length counts the normalized text, so it need not equal SelectionEnd minus
                // SelectionStart.
                snapshot.SelectedTextLength = snapshot.SelectedText?.Length ?? 0;
                // True only for non-empty text made wholly of whitespace; an empty selection gives
                // false.
                snapshot.SelectedTextIsWhitespaceOnly = snapshot.SelectedTextLength > 0 && string.IsNullOrWhiteSpace(snapshot.SelectedText);
                return snapshot;
            }
            finally
            {
                ReleaseComObject(afterRange);
                ReleaseComObject(beforeRange);
                ReleaseComObject(selectionRange);
                ReleaseComObject(selection);
            }
        }

        /// <summary>
        /// Replaces the selection with converted Markdown and puts the caret after it. The selected
        /// text is first overwritten by a unique placeholder, and the HTML file is inserted at a
        /// collapsed range at the original start, so the new content lands just before the
        /// placeholder. Finding and deleting the placeholder then marks where the inserted content
        /// ends, whatever length the HTML import produced. Example: selection 50..60 and 30
        /// inserted characters give a placeholder at 80, so CaretPosition is 80 and
        /// InsertedTextLength is 30.
        /// </summary>
        public static DraftSelectionWriteResult ReplaceSelectionContent(Word.Document document, string bodyMarkdown)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            string tempHtmlPath = null;
            Word.Selection selection = null;
            Word.Range selectionRange = null;
            Word.Range insertionRange = null;
            Word.Find find = null;
            Word.Range placeholderRange = null;

            try
            {
                selection = document.Application?.Selection;
                selectionRange = selection?.Range;
                if (selectionRange == null)
                {
                    throw new InvalidOperationException("No active Word selection is available in the compose draft.");
                }

                var originalStart = selectionRange.Start;
                var originalEnd = selectionRange.End;
                var selectionWasCollapsed = originalStart == originalEnd;
                // Captured before the placeholder overwrites the selection, so the result can
                // report what was replaced.
                var replacedText = NormalizeSelectionSnapshotText(SafeGetRangeText(selectionRange));
                var bodyFragmentHtml = MarkdownHtmlFragmentConverter.Convert(bodyMarkdown);

                tempHtmlPath = Path.Combine(
                    Path.GetTempPath(),
                    "skipper-selection-" + Guid.NewGuid().ToString("N") + ".html");
                var wrappedHtml = BuildWrappedHtmlDocument(bodyFragmentHtml);
                File.WriteAllText(tempHtmlPath, wrappedHtml, new System.Text.UTF8Encoding(true));

                // The GUID makes the placeholder text unlikely to already occur in the draft, so
                // the first match found is the inserted one.
                var placeholderText = "__SKIPPER_SELECTION_" + Guid.NewGuid().ToString("N") + "__";
                selectionRange.Text = placeholderText;

                insertionRange = document.Range(originalStart, originalStart);
                insertionRange.InsertFile(
                    FileName: tempHtmlPath,
                    Attachment: false);

                // Searches the whole document content forward; wdFindStop keeps Find from wrapping
                // back to the start.
                find = document.Content.Find;
                find.ClearFormatting();
                find.Text = placeholderText;
                find.Forward = true;
                find.Wrap = Word.WdFindWrap.wdFindStop;

                if (!find.Execute())
                {
                    throw new InvalidOperationException("Could not locate the selection placeholder after draft insertion.");
                }

                // After a successful Execute, the range that owns the Find has been moved onto the
                // matched placeholder text.
                placeholderRange = find.Parent as Word.Range;
                if (placeholderRange == null)
                {
                    throw new InvalidOperationException("Outlook did not expose the inserted selection placeholder range.");
                }

                var caretPosition = placeholderRange.Start;
                placeholderRange.Text = string.Empty;
                // Collapses the selection at the point where the placeholder was, so the caret
                // sits right after the inserted content.
                selection.SetRange(caretPosition, caretPosition);

                return new DraftSelectionWriteResult
                {
                    SelectionWasCollapsed = selectionWasCollapsed,
                    ReplacedText = replacedText,
                    ReplacedTextLength = replacedText?.Length ?? 0,
                    InsertedTextLength = Math.Max(0, caretPosition - originalStart),
                    SelectionStart = originalStart,
                    CaretPosition = caretPosition
                };
            }
            finally
            {
                ReleaseComObject(placeholderRange);
                ReleaseComObject(find);
                ReleaseComObject(insertionRange);
                ReleaseComObject(selectionRange);
                ReleaseComObject(selection);
                TryDeleteTempFile(tempHtmlPath);
            }
        }

        /// <summary>
        /// A null fragment gives an empty body; the meta tag declares UTF-8 to match the encoding
        /// used to write the file.
        /// </summary>
        private static string BuildWrappedHtmlDocument(string bodyFragmentHtml)
        {
            return "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body>"
                + (bodyFragmentHtml ?? string.Empty)
                + "</body></html>";
        }

        /// <summary>
        /// Replaces every case-sensitive, literal occurrence of oldText inside the scope chosen by
        /// DraftExactReplaceRangePolicy and returns how many were replaced. Each pass builds a
        /// fresh range from searchStart to the current scope end, lets Find shrink it onto the next
        /// match, writes newText into it, and resumes at the end of the written text. That way
        /// replacement text is never searched again, even when newText contains oldText.
        /// </summary>
        private static int ReplaceExactTextInActiveDraft(Word.Document document, string oldText, string newText)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (string.IsNullOrEmpty(oldText))
            {
                throw new ArgumentException("oldText must not be empty.", nameof(oldText));
            }

            var hasStart = BookmarkExists(document, GeneratedContentStartBookmark);
            var hasEnd = BookmarkExists(document, GeneratedContentEndBookmark);
            var quotedReplyBoundary = TryFindQuotedReplyBoundary(document);
            var plan = DraftExactReplaceRangePolicy.Resolve(hasStart, hasEnd, quotedReplyBoundary);
            API.Logger?.Info("DraftBodyEditor.ReplaceExactTextInActiveDraft selected replacement scope. HasStartBookmark={0}, HasEndBookmark={1}, QuotedBoundary={2}, Mode={3}, FallbackEnd={4}, OldTextLength={5}, NewTextLength={6}.",
                hasStart,
                hasEnd,
                quotedReplyBoundary,
                plan.Mode,
                plan.FallbackEnd,
                oldText.Length,
                newText?.Length ?? 0);

            // Throws before any text is changed, so an unsupported draft is left as it was.
            if (plan.Mode == DraftExactReplaceRangeMode.Unsupported)
            {
                throw new InvalidOperationException("The active draft does not contain a Skipper-generated content range or a quoted-reply boundary for a safe exact replacement.");
            }

            var replacementCount = 0;
            var searchRangeEnd = plan.FallbackEnd;
            // In bookmark mode the search starts at the generated region's start; in leading-block
            // mode it starts at document position 0.
            var searchStart = plan.Mode == DraftExactReplaceRangeMode.GeneratedRange ? GetGeneratedContentStart(document) : 0;

            while (true)
            {
                // In bookmark mode the end is read again on each pass, because the bookmark moves
                // as replacements change the text. In leading-block mode it is a plain number that
                // this loop has to adjust itself.
                var currentRangeEnd = plan.Mode == DraftExactReplaceRangeMode.GeneratedRange ? GetGeneratedContentEnd(document) : searchRangeEnd;
                // When the start reaches the end, the scope is used up. A zero-length range is
                // never searched, because Find on a collapsed range would run past the scope.
                if (searchStart >= currentRangeEnd)
                {
                    break;
                }

                Word.Range searchRange = null;
                Word.Find find = null;

                try
                {
                    searchRange = document.Range(searchStart, currentRangeEnd);
                    find = searchRange.Find;
                    find.ClearFormatting();
                    find.Text = oldText;
                    find.Forward = true;
                    find.Wrap = Word.WdFindWrap.wdFindStop;
                    find.Format = false;
                    find.MatchCase = true;
                    find.MatchWholeWord = false;
                    find.MatchWildcards = false;
                    find.MatchSoundsLike = false;
                    find.MatchAllWordForms = false;

                    // No further match ends the loop; a count of 0 is returned, not treated as an
                    // error.
                    if (!find.Execute())
                    {
                        break;
                    }

                    searchRange.Text = newText;
                    replacementCount++;
                    if (plan.Mode == DraftExactReplaceRangeMode.LeadingComposeBlockBeforeQuotedContent)
                    {
                        // Moves the fixed end by the length change of each replacement. For
                        // example, end 100, a 5-character oldText and an 8-character newText give
                        // 103, so the boundary stays on the same text.
                        searchRangeEnd += (newText?.Length ?? 0) - oldText.Length;
                    }

                    // searchRange now covers the written newText, so its End is where the next
                    // search begins.
                    searchStart = searchRange.End;
                }
                finally
                {
                    ReleaseComObject(find);
                    ReleaseComObject(searchRange);
                }
            }

            API.Logger?.Info("Replaced exact text inside the active draft edit scope. Mode={0}, OldTextLength={1}, NewTextLength={2}, ReplacementCount={3}.",
                plan.Mode,
                oldText.Length,
                newText?.Length ?? 0,
                replacementCount);
            return replacementCount;
        }

        /// <summary>
        /// Clears both generated bookmarks. If a quoted-reply boundary above 0 is found, it deletes
        /// the leading compose text from 0 to that boundary, so content inserted at the top
        /// replaces the earlier block. Otherwise it leaves the text as it is and logs a preview.
        /// Both paths return 0 as the insertion position.
        /// </summary>
        private static int RepairMissingGeneratedRange(Word.Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            DeleteBookmarkIfExists(document, GeneratedContentStartBookmark);
            DeleteBookmarkIfExists(document, GeneratedContentEndBookmark);

            var boundary = TryFindQuotedReplyBoundary(document);
            if (boundary > 0)
            {
                Word.Range generatedRange = null;

                try
                {
                    generatedRange = document.Range(0, boundary);
                    generatedRange.Text = string.Empty;
                }
                finally
                {
                    ReleaseComObject(generatedRange);
                }

                API.Logger?.Warn("Recovered active draft edit without generated bookmarks by replacing the leading compose block before quoted content. End={0}.", boundary);
                return 0;
            }

            var documentPreview = BuildDocumentPreview(SafeGetDocumentText(document), 400);
            API.Logger?.Warn("Generated draft bookmarks were missing during an active draft edit and no quoted-content boundary was found. Falling back to top insertion. DocumentPreview='{0}'.", documentPreview);
            return 0;
        }

        /// <summary>
        /// Gathers three candidate boundaries, from the signature bookmark, from the
        /// original-message bookmark and from reply-header detection on the plain text.
        /// DraftEditFallbackBoundarySelector picks among them. Callers treat values of 0 or less as
        /// no boundary.
        /// </summary>
        private static int TryFindQuotedReplyBoundary(Word.Document document)
        {
            var signatureBoundary = TryFindOutlookBookmarkBoundary(document, OutlookAutoSignatureBookmark);
            var originalBoundary = TryFindOutlookBookmarkBoundary(document, OutlookOriginalContentBookmark);
            var textBoundary = DraftQuotedReplyHeaderDetector.TryFindBoundary(SafeGetDocumentText(document));
            var selectedBoundary = DraftEditFallbackBoundarySelector.Select(signatureBoundary, originalBoundary, textBoundary);
            API.Logger?.Info("DraftBodyEditor resolved fallback draft-edit boundary. SignatureBoundary={0}, OriginalBoundary={1}, TextBoundary={2}, SelectedBoundary={3}.",
                signatureBoundary,
                originalBoundary,
                textBoundary,
                selectedBoundary);
            return selectedBoundary;
        }

        /// <summary>
        /// Gives an empty string for a null range or when reading Text throws.
        /// </summary>
        private static string SafeGetRangeText(Word.Range range)
        {
            try
            {
                return range?.Text ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string SafeGetDocumentText(Word.Document document)
        {
            Word.Range range = null;

            try
            {
                range = document?.Content;
                return SafeGetRangeText(range);
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Escapes CR and LF as literal \r and \n so the preview stays on one log line, then
        /// truncates. With maxLength 400, a 500-character escaped text becomes its first 400
        /// characters plus "...".
        /// </summary>
        private static string BuildDocumentPreview(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || maxLength <= 0)
            {
                return string.Empty;
            }

            var normalized = text.Replace("\r", "\\r").Replace("\n", "\\n");
            return normalized.Length <= maxLength
                ? normalized
                : normalized.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Gives default(T) for a null getter or when the getter throws.
        /// </summary>
        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                return getter == null ? default(T) : getter();
            }
            catch
            {
                return default(T);
            }
        }

        /// <summary>
        /// A null document gives 0 through the empty-text path; -1 means fetching the content range
        /// threw.
        /// </summary>
        private static int SafeGetDocumentLength(Word.Document document)
        {
            Word.Range range = null;

            try
            {
                range = document?.Content;
                return SafeGetRangeText(range).Length;
            }
            catch
            {
                return -1;
            }
            finally
            {
                ReleaseComObject(range);
            }
        }

        /// <summary>
        /// Gives, for example, "start=True,end=False", using bool's default string form.
        /// </summary>
        private static string DescribeGeneratedRangeState(Word.Document document)
        {
            var hasStart = BookmarkExists(document, GeneratedContentStartBookmark);
            var hasEnd = BookmarkExists(document, GeneratedContentEndBookmark);
            return "start=" + hasStart + ",end=" + hasEnd;
        }

        /// <summary>
        /// Gives null both for a zero handle and when the lookup throws, so logging callers never
        /// fail here.
        /// </summary>
        private static long? TryGetInspectorHandle(Outlook.Inspector inspector)
        {
            try
            {
                var handle = inspector == null ? IntPtr.Zero : OutlookWindowInterop.GetWindowHandle(inspector);
                return handle == IntPtr.Zero ? (long?)null : handle.ToInt64();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null or empty input unchanged. CRLF is handled first so that each pair becomes
        /// one '\r', not two.
        /// </summary>
        private static string NormalizeLineBreaksForWord(string text)
        {
            return string.IsNullOrEmpty(text)
                ? text
                : text.Replace("\r\n", "\r").Replace("\n", "\r");
        }

        /// <summary>
        /// The opposite direction, for snapshots: '\r\n' pairs and lone '\r' both become '\n', and
        /// null becomes empty.
        /// </summary>
        private static string NormalizeSelectionSnapshotText(string text)
        {
            return string.IsNullOrEmpty(text)
                ? string.Empty
                : text.Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>
        /// A null document, a null bookmark collection or a COM error all read as "missing".
        /// </summary>
        private static bool BookmarkExists(Word.Document document, string bookmarkName)
        {
            Word.Bookmarks bookmarks = null;

            try
            {
                bookmarks = document?.Bookmarks;
                return bookmarks != null && bookmarks.Exists(bookmarkName);
            }
            catch
            {
                return false;
            }
            finally
            {
                ReleaseComObject(bookmarks);
            }
        }

        private static void TryDeleteTempFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Ignore temp file cleanup failures.
            }
        }

        /// <summary>
        /// Decrements the runtime callable wrapper's count only for real COM objects; null and
        /// managed objects are ignored, as are release errors.
        /// </summary>
        private static void ReleaseComObject(object instance)
        {
            try
            {
                if (instance != null && Marshal.IsComObject(instance))
                {
                    Marshal.ReleaseComObject(instance);
                }
            }
            catch
            {
                // Ignore COM release failures during add-in cleanup.
            }
        }
    }

    /// <summary>
    /// Selection snapshot: offsets are Word character positions, while the text fields hold
    /// '\n'-normalized copies of the selection and of its surrounding text.
    /// </summary>
    internal sealed class DraftSelectionContext
    {
        public int SelectionStart { get; set; }

        public int SelectionEnd { get; set; }

        public bool IsCollapsed { get; set; }

        public string SelectedText { get; set; }

        public int SelectedTextLength { get; set; }

        public bool SelectedTextIsWhitespaceOnly { get; set; }

        public string BeforeText { get; set; }

        public string AfterText { get; set; }
    }

    /// <summary>
    /// Outcome of ReplaceSelectionContent: SelectionStart is the original selection start,
    /// CaretPosition is where the inserted content ends, and InsertedTextLength is their
    /// difference, floored at 0.
    /// </summary>
    internal sealed class DraftSelectionWriteResult
    {
        public bool SelectionWasCollapsed { get; set; }

        public string ReplacedText { get; set; }

        public int ReplacedTextLength { get; set; }

        public int InsertedTextLength { get; set; }

        public int SelectionStart { get; set; }

        public int CaretPosition { get; set; }
    }
}
