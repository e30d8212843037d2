// Stand-in for the filter engines behind Outlook's Items.Restrict/Find ([Property] filters and
// @SQL= DASL), AdvancedSearch (DASL), Explorer.Search (instant-search words) and Redemption's
// MAPITable.ExecSQL (SQL over a folder). Covers the forms the add-in builds.
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Outlook
{
    internal enum QuerySyntax { Jet, Dasl, Sql }

    internal abstract class MailboxQuery
    {
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["0x0037001F"] = "Subject", ["0x0037001E"] = "Subject", ["0x1000001F"] = "Body", ["0x1000001E"] = "Body",
            ["0x0C1A001F"] = "SenderName", ["0x0C1F001F"] = "SenderEmailAddress", ["0x5D01001F"] = "SenderSmtpAddress",
            ["0x1035001F"] = "InternetMessageID", ["0x001A001F"] = "MessageClass", ["0x0E1B000B"] = "HasAttachment",
            ["0x0E060040"] = "ReceivedTime", ["0x00390040"] = "SentOn",
            ["urn:schemas:httpmail:subject"] = "Subject", ["urn:schemas:httpmail:fromname"] = "SenderName",
            ["urn:schemas:httpmail:fromemail"] = "SenderEmailAddress", ["urn:schemas:httpmail:textdescription"] = "Body",
            ["urn:schemas:httpmail:hasattachment"] = "HasAttachment", ["urn:schemas:httpmail:datereceived"] = "ReceivedTime",
            ["urn:schemas:httpmail:read"] = "Read", ["urn:schemas:httpmail:displayto"] = "To",
            ["urn:schemas-microsoft-com:office:office#Keywords"] = "Categories"
        };

        public abstract bool Matches(MailboxItem item);

        /// <summary>Maps a DASL name or MAPI proptag to the item property it stands for.</summary>
        internal static string CanonicalName(string name)
        {
            string key = (name ?? string.Empty).Trim();
            int tag = key.IndexOf("/proptag/", StringComparison.OrdinalIgnoreCase);
            if (tag >= 0) key = key.Substring(tag + 9);
            return Aliases.TryGetValue(key, out string canonical) ? canonical : name;
        }

        internal static MailboxQuery Parse(string filter, QuerySyntax syntax)
        {
            string text = (filter ?? string.Empty).Trim();
            if (text.StartsWith("@SQL=", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(5);
                syntax = QuerySyntax.Dasl;
            }

            var parser = new Parser(Tokenize(text, syntax));
            MailboxQuery query = parser.ParseOr();
            if (!parser.AtEnd) throw new System.Runtime.InteropServices.COMException("Cannot parse condition near \"" + parser.Rest + "\".");
            return query;
        }

        /// <summary>SELECT columns FROM Folder [WHERE condition] [ORDER BY column [ASC|DESC], ...].</summary>
        internal static SqlStatement ParseSql(string sql)
        {
            Match match = Regex.Match(sql ?? string.Empty,
                @"^\s*SELECT\s+(?<cols>.+?)\s+FROM\s+\S+(\s+WHERE\s+(?<where>.+?))?(\s+ORDER\s+BY\s+(?<order>.+?))?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) throw new System.Runtime.InteropServices.COMException("Unsupported SQL statement: " + sql);
            var statement = new SqlStatement
            {
                Columns = match.Groups["cols"].Value.Split(',').Select(c => c.Trim().Trim('"')).ToList(),
                Where = match.Groups["where"].Success ? Parse(match.Groups["where"].Value, QuerySyntax.Sql) : null
            };
            if (match.Groups["order"].Success)
                foreach (string part in match.Groups["order"].Value.Split(','))
                {
                    string[] words = part.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    statement.Order.Add(Tuple.Create(words[0].Trim('"', '[', ']'), words.Length > 1 && words[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)));
                }

            return statement;
        }

        internal static IEnumerable<MailboxItem> Sort(IEnumerable<MailboxItem> items, IEnumerable<Tuple<string, bool>> order)
        {
            IOrderedEnumerable<MailboxItem> sorted = null;
            foreach (Tuple<string, bool> key in order)
            {
                Func<MailboxItem, object> field = item => item.GetField(key.Item1) as IComparable;
                sorted = sorted == null
                    ? (key.Item2 ? items.OrderByDescending(field, ValueComparer.Instance) : items.OrderBy(field, ValueComparer.Instance))
                    : (key.Item2 ? sorted.ThenByDescending(field, ValueComparer.Instance) : sorted.ThenBy(field, ValueComparer.Instance));
            }

            return (IEnumerable<MailboxItem>)sorted ?? items;
        }

        internal static DateTime ParseDate(string text)
        {
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime value)) return value;
            return DateTime.Parse(text, CultureInfo.InvariantCulture);
        }

        private sealed class ValueComparer : IComparer<object>
        {
            internal static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y) =>
                x == null ? (y == null ? 0 : -1) : y == null ? 1 : x is string s ? string.Compare(s, (string)y, StringComparison.OrdinalIgnoreCase) : ((IComparable)x).CompareTo(y);
        }

        private sealed class Token
        {
            public string Kind; // prop, value, op, word, paren
            public string Text;
            public object Value;
        }

        private static List<Token> Tokenize(string text, QuerySyntax syntax)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(' || c == ')') { tokens.Add(new Token { Kind = "paren", Text = c.ToString() }); i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var builder = new System.Text.StringBuilder();
                    i++;
                    while (i < text.Length && !(text[i] == c && (i + 1 >= text.Length || text[i + 1] != c))) { if (text[i] == c) i++; builder.Append(text[i++]); }
                    i++;
                    bool property = c == '"' && syntax != QuerySyntax.Jet;
                    tokens.Add(new Token { Kind = property ? "prop" : "value", Text = builder.ToString(), Value = builder.ToString() });
                    continue;
                }

                if (c == '[')
                {
                    int close = text.IndexOf(']', i);
                    tokens.Add(new Token { Kind = "prop", Text = text.Substring(i + 1, close - i - 1) });
                    i = close + 1;
                    continue;
                }

                Match op = Regex.Match(text.Substring(i), @"^(<>|!=|<=|>=|=|<|>)");
                if (op.Success) { tokens.Add(new Token { Kind = "op", Text = op.Value == "!=" ? "<>" : op.Value }); i += op.Length; continue; }
                Match word = Regex.Match(text.Substring(i), @"^[^\s()'""\[=<>!]+");
                string w = word.Value;
                i += w.Length;
                if (double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) tokens.Add(new Token { Kind = "value", Text = w, Value = number });
                else if (w.Equals("true", StringComparison.OrdinalIgnoreCase) || w.Equals("false", StringComparison.OrdinalIgnoreCase))
                    tokens.Add(new Token { Kind = "value", Text = w, Value = bool.Parse(w) });
                else if (Regex.IsMatch(w, "^(and|or|not|like|ci_phrasematch|ci_startswith|is|null)$", RegexOptions.IgnoreCase))
                    tokens.Add(new Token { Kind = w.ToUpperInvariant() == "LIKE" || w.StartsWith("ci_", StringComparison.OrdinalIgnoreCase) ? "op" : "word", Text = w.ToUpperInvariant() });
                else tokens.Add(new Token { Kind = "prop", Text = w });
            }

            return tokens;
        }

        private sealed class Parser
        {
            private readonly List<Token> tokens;
            private int position;

            internal Parser(List<Token> tokens) { this.tokens = tokens; }

            internal bool AtEnd => position >= tokens.Count;
            internal string Rest => string.Join(" ", tokens.Skip(position).Select(t => t.Text));

            internal MailboxQuery ParseOr()
            {
                MailboxQuery left = ParseAnd();
                while (Accept("word", "OR")) left = new Logic(left, ParseAnd(), or: true);
                return left;
            }

            private MailboxQuery ParseAnd()
            {
                MailboxQuery left = ParseFactor();
                while (Accept("word", "AND")) left = new Logic(left, ParseFactor(), or: false);
                return left;
            }

            private MailboxQuery ParseFactor()
            {
                if (Accept("word", "NOT")) return new Not(ParseFactor());
                if (Accept("paren", "("))
                {
                    MailboxQuery inner = ParseOr();
                    Expect("paren", ")");
                    return inner;
                }

                Token property = Expect("prop", null);
                if (Accept("word", "IS"))
                {
                    bool negate = Accept("word", "NOT");
                    Expect("word", "NULL");
                    MailboxQuery isNull = new Comparison(property.Text, "ISNULL", null);
                    return negate ? new Not(isNull) : isNull;
                }

                Token op = Expect("op", null);
                Token value = Expect("value", null);
                return new Comparison(property.Text, op.Text.ToUpperInvariant(), value.Value);
            }

            private bool Accept(string kind, string text)
            {
                if (AtEnd || tokens[position].Kind != kind || (text != null && tokens[position].Text != text)) return false;
                position++;
                return true;
            }

            private Token Expect(string kind, string text)
            {
                if (AtEnd || tokens[position].Kind != kind || (text != null && tokens[position].Text != text))
                    throw new System.Runtime.InteropServices.COMException("Cannot parse condition near \"" + Rest + "\".");
                return tokens[position++];
            }
        }

        private sealed class Logic : MailboxQuery
        {
            private readonly MailboxQuery left, right;
            private readonly bool or;

            internal Logic(MailboxQuery left, MailboxQuery right, bool or) { this.left = left; this.right = right; this.or = or; }

            public override bool Matches(MailboxItem item) => or ? left.Matches(item) || right.Matches(item) : left.Matches(item) && right.Matches(item);
        }

        private sealed class Not : MailboxQuery
        {
            private readonly MailboxQuery inner;

            internal Not(MailboxQuery inner) { this.inner = inner; }

            public override bool Matches(MailboxItem item) => !inner.Matches(item);
        }

        private sealed class Comparison : MailboxQuery
        {
            private readonly string property, op;
            private readonly object literal;

            internal Comparison(string property, string op, object literal) { this.property = property; this.op = op; this.literal = literal; }

            public override bool Matches(MailboxItem item)
            {
                object value = item.GetField(property);
                if (op == "ISNULL") return value == null || (value is string s && s.Length == 0);
                if (CanonicalName(property) == "Categories") return MailboxItem.SplitCategories(value as string).Any(c => Test(c));
                return Test(value);
            }

            private bool Test(object value)
            {
                string text = Convert.ToString(literal, CultureInfo.InvariantCulture);
                switch (op)
                {
                    case "LIKE":
                        string pattern = "^" + Regex.Escape(text).Replace("%", ".*").Replace("_", ".") + "$";
                        return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    case "CI_PHRASEMATCH":
                        return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                    case "CI_STARTSWITH":
                        return Regex.IsMatch(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, @"(^|\W)" + Regex.Escape(text), RegexOptions.IgnoreCase);
                }

                int order;
                if (value is DateTime date) order = date.CompareTo(ParseDate(text));
                else if (value is bool flag) order = flag.CompareTo(literal is bool b ? b : Convert.ToDouble(literal, CultureInfo.InvariantCulture) != 0);
                else if (value is Enum || value is int || value is double) order = Convert.ToDouble(value).CompareTo(Convert.ToDouble(literal, CultureInfo.InvariantCulture));
                else order = string.Compare(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty, text, StringComparison.OrdinalIgnoreCase);
                switch (op)
                {
                    case "=": return order == 0;
                    case "<>": return order != 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    default: return order >= 0;
                }
            }
        }
    }

    internal sealed class SqlStatement
    {
        public List<string> Columns;
        public MailboxQuery Where;
        public List<Tuple<string, bool>> Order = new List<Tuple<string, bool>>();
    }

    /// <summary>Instant-search words: key:value or key:"phrase" terms and bare words, joined by
    /// AND (also implied), OR, NOT and parentheses.</summary>
    internal static class InstantSearch
    {
        internal static Func<MailboxItem, bool> Parse(string query)
        {
            List<string> tokens = Regex.Matches(query ?? string.Empty, @"\(|\)|[\w.-]+:""(\\""|[^""])*""|""(\\""|[^""])*""|[^\s()]+")
                .Cast<Match>().Select(m => m.Value).ToList();
            int position = 0;
            Func<MailboxItem, bool> result = ParseOr(tokens, ref position);
            return result ?? (_ => true);
        }

        private static Func<MailboxItem, bool> ParseOr(List<string> tokens, ref int position)
        {
            Func<MailboxItem, bool> left = ParseAnd(tokens, ref position);
            while (position < tokens.Count && tokens[position] == "OR")
            {
                position++;
                Func<MailboxItem, bool> a = left, b = ParseAnd(tokens, ref position);
                left = item => a(item) || b(item);
            }

            return left;
        }

        private static Func<MailboxItem, bool> ParseAnd(List<string> tokens, ref int position)
        {
            Func<MailboxItem, bool> left = null;
            while (position < tokens.Count && tokens[position] != "OR" && tokens[position] != ")")
            {
                if (tokens[position] == "AND") { position++; continue; }
                bool negate = tokens[position] == "NOT";
                if (negate) position++;
                Func<MailboxItem, bool> term;
                if (tokens[position] == "(")
                {
                    position++;
                    term = ParseOr(tokens, ref position) ?? (_ => true);
                    position++;
                }
                else term = Term(tokens[position++]);

                Func<MailboxItem, bool> t = negate ? (item => !term(item)) : term, previous = left;
                left = previous == null ? t : (item => previous(item) && t(item));
            }

            return left;
        }

        private static Func<MailboxItem, bool> Term(string token)
        {
            Match match = Regex.Match(token, @"^(?<key>[\w.-]+):(?<value>.*)$");
            string key = match.Success ? match.Groups["key"].Value.ToLowerInvariant() : "about";
            string value = Unquote(match.Success ? match.Groups["value"].Value : token);
            switch (key)
            {
                case "from": return item => Contains(item, value, "SenderName", "SenderEmailAddress");
                case "to": return item => Contains(item, value, "To");
                case "cc": return item => Contains(item, value, "CC");
                case "subject": return item => Contains(item, value, "Subject");
                case "body": return item => Contains(item, value, "Body");
                case "category": return item => Contains(item, value, "Categories");
                case "hasattachment":
                case "hasattachments":
                    bool wanted = value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    return item => item.Attachments.Count > 0 == wanted;
                case "read":
                    bool read = value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                    return item => item is MailItem mail && !mail.UnRead == read;
                // Only one day or one of the ranges named in DateRange is accepted here. Outlook
                // also takes comparisons such as received:>=date. Here those reach ParseDate with
                // the operator still attached, throw, and end the whole Parse.
                case "received":
                    Tuple<DateTime, DateTime> range = DateRange(value);
                    return item => item is MailItem mail && mail.ReceivedTime >= range.Item1 && mail.ReceivedTime < range.Item2;
                // Keys that Outlook's instant search understands but that are not handled above,
                // such as importance: or sent:, fall through to here. The whole key:value text is
                // then looked for in the listed fields, while attachment names are checked against
                // the value alone.
                default:
                    return item => Contains(item, match.Success && key != "about" ? token : value, "Subject", "Body", "SenderName", "SenderEmailAddress", "To")
                        || item.Attachments.Any(a => a.FileName.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private static bool Contains(MailboxItem item, string value, params string[] fields) =>
            fields.Any(f => (Convert.ToString(item.GetField(f), CultureInfo.InvariantCulture) ?? string.Empty).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);

        private static string Unquote(string value) =>
            value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"' ? value.Substring(1, value.Length - 2).Replace("\\\"", "\"") : value;

        private static Tuple<DateTime, DateTime> DateRange(string value)
        {
            DateTime today = DateTime.Today;
            DateTime week = today.AddDays(-(int)today.DayOfWeek);
            DateTime month = new DateTime(today.Year, today.Month, 1);
            switch (value.ToLowerInvariant())
            {
                case "today": return Tuple.Create(today, today.AddDays(1));
                case "yesterday": return Tuple.Create(today.AddDays(-1), today);
                case "this week": return Tuple.Create(week, week.AddDays(7));
                case "last week": return Tuple.Create(week.AddDays(-7), week);
                case "this month": return Tuple.Create(month, month.AddMonths(1));
                case "last month": return Tuple.Create(month.AddMonths(-1), month);
                default:
                    DateTime day = MailboxQuery.ParseDate(value).Date;
                    return Tuple.Create(day, day.AddDays(1));
            }
        }
    }
}
