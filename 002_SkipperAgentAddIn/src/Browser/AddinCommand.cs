/*
 * Parses and holds a command string posted by a hosted page, splitting it into a verb and a
 * case-insensitive parameter map and keeping the trimmed text. The constructor copies whatever map
 * it receives into a new case-insensitive dictionary, so the command never shares the caller's
 * instance.
 */
using System;
using System.Collections.Generic;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// A command raised by a hosted page as <c>addin://verb?key=value&amp;...</c>. Parameter names
    /// are matched without regard to case.
    /// </summary>
    internal sealed class AddinCommand
    {
        private const string Scheme = "addin://";

        public AddinCommand(string verb, IDictionary<string, string> parameters, string rawUri)
        {
            Verb = verb ?? string.Empty;
            Parameters = parameters == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(parameters, StringComparer.OrdinalIgnoreCase);
            RawUri = rawUri ?? string.Empty;
        }

        public string Verb { get; }

        public IReadOnlyDictionary<string, string> Parameters { get; }

        public string RawUri { get; }

        /// <summary>
        /// Query values are URL-decoded ('+' is a space). A repeated key keeps its last value. Text
        /// that does not start with addin:// or has no verb is not a command.
        /// </summary>
        public static bool TryParse(string message, out AddinCommand command)
        {
            command = null;
            string text = message?.Trim();
            if (string.IsNullOrEmpty(text) || !text.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string rest = text.Substring(Scheme.Length);
            // The fragment is cut before the query split, so text after '#' never reaches the last
            // value.
            int fragmentIndex = rest.IndexOf('#');
            if (fragmentIndex >= 0)
            {
                rest = rest.Substring(0, fragmentIndex);
            }

            int queryIndex = rest.IndexOf('?');
            string verb = Decode(queryIndex >= 0 ? rest.Substring(0, queryIndex) : rest).Trim('/', ' ');
            if (verb.Length == 0)
            {
                return false;
            }

            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (queryIndex >= 0)
            {
                // Example: the query "a=1&&b&a=2" gives a="2" and b=""; the empty pair is skipped.
                foreach (string pair in rest.Substring(queryIndex + 1).Split('&'))
                {
                    if (pair.Length == 0)
                    {
                        continue;
                    }

                    int equalsIndex = pair.IndexOf('=');
                    string key = Decode(equalsIndex >= 0 ? pair.Substring(0, equalsIndex) : pair);
                    // A pair like "=x" has an empty key and is dropped.
                    if (key.Length > 0)
                    {
                        parameters[key] = equalsIndex >= 0 ? Decode(pair.Substring(equalsIndex + 1)) : string.Empty;
                    }
                }
            }

            // RawUri keeps the trimmed text, fragment included.
            command = new AddinCommand(verb, parameters, text);
            return true;
        }

        private static string Decode(string value)
        {
            // '+' is replaced before unescaping, so "a+b%2B" decodes to "a b+".
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }
    }
}
