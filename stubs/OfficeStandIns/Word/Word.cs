// Stand-in for Word's object model as Outlook's mail editor (Microsoft.Office.Interop.Word
// Document, Range, Find, Selection, Bookmarks) over an item's body. Text uses Word's "\r"
// paragraph marks and ends with one; ranges, bookmarks and the selection follow edits.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

namespace Microsoft.Office.Interop.Word
{
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }

    public class Document
    {
        private readonly MailboxItem item;
        private readonly List<WeakReference<Range>> ranges = new List<WeakReference<Range>>();

        private Document(MailboxItem item)
        {
            this.item = item;
            Application = new Application(this);
            Bookmarks = new Bookmarks(this);
            if (item is MailItem mail && mail.originalStart >= 0)
            {
                int start = mail.Body.Substring(0, Math.Min(mail.originalStart, mail.Body.Length)).Replace("\r\n", "\r").Length;
                Bookmarks.Add("_MailOriginal", Range(start, Text.Length - 1));
            }
        }

        /// <summary>Raised after every edit (the inspector window redraws on it).</summary>
        internal event Action Changed;

        public Application Application { get; }
        public Bookmarks Bookmarks { get; }
        public Range Content => Range(0, Text.Length);
        public string Name => (item.Subject ?? string.Empty) + ".htm";

        public Range Range(object Start = null, object End = null)
        {
            int length = Text.Length;
            int start = Start == null ? 0 : Math.Max(0, Math.Min(length, Convert.ToInt32(Start, CultureInfo.InvariantCulture)));
            int end = End == null ? length : Math.Max(start, Math.Min(length, Convert.ToInt32(End, CultureInfo.InvariantCulture)));
            var range = new Range(this, start, end);
            lock (ranges) ranges.Add(new WeakReference<Range>(range));
            return range;
        }

        internal static Document For(MailboxItem item) => item.wordDocument ?? (item.wordDocument = new Document(item));

        internal string Text => (item.Body ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r') + "\r";

        /// <summary>Replaces [start, end) and moves every position after it; the edited range then
        /// covers the new text.</summary>
        internal void Replace(Range edited, string newText)
        {
            string text = Text;
            int start = edited.start, end = Math.Min(edited.end, text.Length - 1);
            newText = (newText ?? string.Empty).Replace("\r\n", "\r").Replace('\n', '\r');
            string updated = text.Substring(0, start) + newText + text.Substring(Math.Max(start, end));
            item.Body = updated.Substring(0, updated.Length - 1).Replace("\r", "\r\n");
            int delta = newText.Length - (end - start);
            Func<int, bool, int> shift = (p, isEnd) => p <= start ? p : p >= end ? p + delta : (isEnd ? start + newText.Length : start);
            lock (ranges)
            {
                ranges.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (WeakReference<Range> reference in ranges)
                    if (reference.TryGetTarget(out Range range) && range != edited) range.Move(shift(range.start, false), shift(range.end, true));
            }

            foreach (Bookmark bookmark in Bookmarks.list) bookmark.Move(shift(bookmark.start, false), shift(bookmark.end, true));
            Application.Selection.Move(shift(Application.Selection.start, false), shift(Application.Selection.end, true));
            edited.Move(start, start + newText.Length);
            Changed?.Invoke();
        }
    }

    public class Application
    {
        internal Application(Document document) { Selection = new Selection(document); }

        public Selection Selection { get; }
    }

    public class Range
    {
        internal int start, end;

        internal Range(Document document, int start, int end)
        {
            Document = document;
            this.start = start;
            this.end = end;
            Find = new Find(this);
        }

        public Document Document { get; }
        public Find Find { get; }
        public int Start { get => start; set => Move(value, Math.Max(value, end)); }
        public int End { get => end; set => Move(Math.Min(start, value), value); }

        public string Text
        {
            get
            {
                string text = Document.Text;
                int s = Math.Min(start, text.Length), e = Math.Min(end, text.Length);
                return text.Substring(s, e - s);
            }
            set => Document.Replace(this, value);
        }

        public void SetRange(int Start, int End) => Move(Start, End);

        /// <summary>Replaces the range with the file's text; HTML is converted to text that ends,
        /// as in Word, with its last paragraph's mark.</summary>
        public void InsertFile(string FileName, object Range = null, object ConfirmConversions = null, object Link = null, object Attachment = null)
        {
            // Range, ConfirmConversions, Link and Attachment are ignored in this stub, so the
            // whole file always goes in; in Word, Range picks a bookmarked part of the file to
            // insert and Link inserts it through an INCLUDETEXT field.
            string content = File.ReadAllText(FileName);
            bool html = Regex.IsMatch(Path.GetExtension(FileName) ?? string.Empty, @"^\.html?$", RegexOptions.IgnoreCase) || Regex.IsMatch(content, @"<html", RegexOptions.IgnoreCase);
            // HTML comes in here as plain text with its formatting dropped, whereas Word inserts
            // it with its formatting.
            Text = html ? MailText.HtmlToText(content) + "\r" : content;
        }

        internal void Move(int newStart, int newEnd)
        {
            start = newStart;
            end = Math.Max(newStart, newEnd);
        }
    }

    /// <summary>Finds text inside its parent range; a match moves the parent range onto it.</summary>
    public class Find
    {
        internal Find(Range parent) { Parent = parent; }

        public Range Parent { get; }
        public string Text { get; set; } = string.Empty;
        public bool Forward { get; set; } = true;
        public WdFindWrap Wrap { get; set; } = WdFindWrap.wdFindStop;
        public bool Format { get; set; }
        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }
        public bool MatchWildcards { get; set; }
        public bool MatchSoundsLike { get; set; }
        public bool MatchAllWordForms { get; set; }

        public void ClearFormatting() => Format = false;

        /// <summary>Searches forward from the parent's start to its end (no wrapping).</summary>
        public bool Execute(object FindText = null)
        {
            // Only FindText is taken as an argument, and Forward, Wrap, MatchWildcards,
            // MatchSoundsLike, MatchAllWordForms and Format are never read. Word's Execute also
            // takes those options, plus ReplaceWith and Replace. Word searches backward when
            // Forward is false, wraps as Wrap says, and reads Text as a pattern when
            // MatchWildcards is set.
            string needle = FindText as string ?? Text;
            if (string.IsNullOrEmpty(needle)) return false;
            string pattern = (MatchWholeWord ? @"\b" : string.Empty) + Regex.Escape(needle) + (MatchWholeWord ? @"\b" : string.Empty);
            string text = Parent.Document.Text;
            string scope = text.Substring(0, Math.Min(Parent.End, text.Length));
            Match match = Regex.Match(scope.Substring(Math.Min(Parent.Start, scope.Length)), pattern, MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            if (!match.Success) return false;
            Parent.Move(Parent.Start + match.Index, Parent.Start + match.Index + match.Length);
            return true;
        }
    }

    public class Selection
    {
        private readonly Document document;
        internal int start, end;

        internal Selection(Document document) { this.document = document; }

        public int Start => start;
        public int End => end;
        public Range Range => document.Range(start, end);

        public void SetRange(int Start, int End) => Move(Start, End);

        internal void Move(int newStart, int newEnd)
        {
            int length = document.Text.Length;
            start = Math.Max(0, Math.Min(length, newStart));
            end = Math.Max(start, Math.Min(length, newEnd));
        }
    }

    public class Bookmark
    {
        private readonly Bookmarks owner;
        internal int start, end;

        internal Bookmark(Bookmarks owner, string name, int start, int end)
        {
            this.owner = owner;
            Name = name;
            Move(start, end);
        }

        public string Name { get; }
        public int Start => start;
        public int End => end;
        public Range Range => owner.document.Range(start, end);

        public void Delete() => owner.list.Remove(this);

        internal void Move(int newStart, int newEnd)
        {
            start = newStart;
            end = Math.Max(newStart, newEnd);
        }
    }

    public class Bookmarks : IEnumerable<Bookmark>
    {
        internal readonly Document document;
        internal readonly List<Bookmark> list = new List<Bookmark>();

        internal Bookmarks(Document document) { this.document = document; }

        public int Count => list.Count;

        public Bookmark this[object Index] => Index is string name
            ? list.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new System.Runtime.InteropServices.COMException("The requested member of the collection does not exist.")
            : list[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];

        public bool Exists(string Name) => list.Any(b => string.Equals(b.Name, Name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adding an existing name moves that bookmark.</summary>
        public Bookmark Add(string Name, object Range = null)
        {
            Range target = Range as Range ?? document.Application.Selection.Range;
            list.RemoveAll(b => string.Equals(b.Name, Name, StringComparison.OrdinalIgnoreCase));
            var bookmark = new Bookmark(this, Name, target.Start, target.End);
            list.Add(bookmark);
            return bookmark;
        }

        public IEnumerator<Bookmark> GetEnumerator() => list.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
