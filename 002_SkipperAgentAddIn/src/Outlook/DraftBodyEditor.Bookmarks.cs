/*
 * Maintains a pair of Word bookmarks that mark the generated part of an Outlook draft body.
 * ReplaceGeneratedRange clears or locates that region and inserts an HTML file there. It measures
 * how much the document grew to find the new end, then sets both bookmarks again. The smaller
 * helpers read a bookmark's start offset, add a zero-width bookmark at a position, and delete a
 * bookmark if present. COM objects obtained here are released in finally blocks.
 */
using System;
using Skipper.Agent.AddIn.Utils;
using Word = Microsoft.Office.Interop.Word;

namespace Skipper.Agent.AddIn.Outlook
{
    internal static partial class DraftBodyEditor
    {
        /// <summary>
        /// Replaces the text between the generated-content bookmarks with the HTML file, or, when
        /// they are missing, inserts it at the repaired top of the draft (requireExistingRange) or
        /// at the very top. The bookmarks are then set around the new content.
        /// </summary>
        private static void ReplaceGeneratedRange(Word.Document document, string htmlPath, bool requireExistingRange)
        {
            int start;
            // Old content is removed only when both bookmarks exist; with either one missing, the
            // region is treated as absent.
            if (BookmarkExists(document, GeneratedContentStartBookmark) && BookmarkExists(document, GeneratedContentEndBookmark))
            {
                start = GetGeneratedContentStart(document);
                // Math.Max keeps the range from inverting when the end bookmark sits before the
                // start; the range then spans from start to that end, or is empty.
                Word.Range oldRange = document.Range(start, Math.Max(start, GetGeneratedContentEnd(document)));
                try
                {
                    // Setting Text to empty deletes the old generated content, so start is now
                    // exactly where the new content goes.
                    oldRange.Text = string.Empty;
                }
                finally
                {
                    ReleaseComObject(oldRange);
                }
            }
            else
            {
                // Without bookmarks, requireExistingRange lets RepairMissingGeneratedRange choose
                // the position; otherwise the insertion goes at offset 0.
                start = requireExistingRange ? RepairMissingGeneratedRange(document) : 0;
            }

            // Both names are removed, including a lone leftover one, so that after the insert they
            // are added again only at the freshly computed offsets.
            DeleteBookmarkIfExists(document, GeneratedContentStartBookmark);
            DeleteBookmarkIfExists(document, GeneratedContentEndBookmark);
            // The insert's length is the growth of the document. For example, a length of 500
            // before and 740 after, with start 10, gives end 10 + 240 = 250.
            int lengthBefore = Math.Max(0, SafeGetDocumentLength(document));
            Word.Range insertionRange = document.Range(start, start);
            try
            {
                insertionRange.InsertFile(FileName: htmlPath, Attachment: false);
            }
            finally
            {
                ReleaseComObject(insertionRange);
            }

            // Clamping the growth at zero keeps end at or after start, even if the length read
            // shrank.
            int end = start + Math.Max(0, SafeGetDocumentLength(document) - lengthBefore);
            // Both bookmarks are zero-width points, so the generated region is the text between
            // them; GetGeneratedContentEnd reads the end bookmark's Start.
            AddBookmark(document, GeneratedContentStartBookmark, start);
            AddBookmark(document, GeneratedContentEndBookmark, end);
            API.Logger?.Info("DraftBodyEditor replaced the generated range. Start={0}, End={1}.", start, end);
        }

        private static int GetGeneratedContentStart(Word.Document document)
        {
            return GetBookmarkStart(document, GeneratedContentStartBookmark);
        }

        private static int GetGeneratedContentEnd(Word.Document document)
        {
            return GetBookmarkStart(document, GeneratedContentEndBookmark);
        }

        /// <summary>
        /// Returns the start of an Outlook bookmark such as the signature or the original message,
        /// or -1 when it is missing.
        /// </summary>
        private static int TryFindOutlookBookmarkBoundary(Word.Document document, string bookmarkName)
        {
            // Existence is checked first, so a missing bookmark yields -1 instead of a failed
            // lookup.
            return BookmarkExists(document, bookmarkName) ? SafeGet(() => GetBookmarkStart(document, bookmarkName)) : -1;
        }

        /// <summary>
        /// Indexing Bookmarks with a name that is not present raises a COM error, so the callers
        /// here check BookmarkExists before reaching this.
        /// </summary>
        private static int GetBookmarkStart(Word.Document document, string bookmarkName)
        {
            Word.Bookmarks bookmarks = null;
            Word.Bookmark bookmark = null;
            Word.Range range = null;
            try
            {
                bookmarks = document.Bookmarks;
                bookmark = bookmarks[bookmarkName];
                range = bookmark.Range;
                return range.Start;
            }
            finally
            {
                // Release runs in reverse order of acquisition, even when a step above threw.
                ReleaseComObject(range);
                ReleaseComObject(bookmark);
                ReleaseComObject(bookmarks);
            }
        }

        private static void AddBookmark(Word.Document document, string bookmarkName, int position)
        {
            Word.Bookmarks bookmarks = null;
            Word.Range range = null;
            try
            {
                bookmarks = document.Bookmarks;
                range = document.Range(position, position);
                // The Bookmark object returned by Add is not needed and is released at once; range
                // is a collapsed point at position.
                ReleaseComObject(bookmarks.Add(bookmarkName, range));
            }
            finally
            {
                ReleaseComObject(range);
                ReleaseComObject(bookmarks);
            }
        }

        private static void DeleteBookmarkIfExists(Word.Document document, string bookmarkName)
        {
            if (!BookmarkExists(document, bookmarkName))
            {
                return;
            }

            Word.Bookmarks bookmarks = null;
            Word.Bookmark bookmark = null;
            try
            {
                bookmarks = document.Bookmarks;
                bookmark = bookmarks[bookmarkName];
                bookmark.Delete();
            }
            finally
            {
                ReleaseComObject(bookmark);
                ReleaseComObject(bookmarks);
            }
        }
    }
}
