using System.Text.RegularExpressions;

namespace Skipper.Agent.AddIn.TaskPane
{
    /// <summary>
    /// Renders values for single-line log entries.
    /// </summary>
    internal static class JsonlDebugSanitizer
    {
        private const int MaxLength = 200;

        /// <summary>
        /// Null and blank values are named, runs of whitespace fold to one space, and a value over
        /// 200 characters is cut with its length noted.
        /// </summary>
        public static string DescribeValue(string value)
        {
            if (value == null)
            {
                return "<null>";
            }

            var singleLine = Regex.Replace(value, @"\s+", " ").Trim();
            if (singleLine.Length == 0)
            {
                return "<blank>";
            }

            return singleLine.Length <= MaxLength
                ? singleLine
                : singleLine.Substring(0, MaxLength) + "... (" + singleLine.Length + " chars)";
        }
    }
}
