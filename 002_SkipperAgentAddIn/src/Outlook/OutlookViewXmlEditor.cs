using System;
using System.Linq;
using System.Xml.Linq;

namespace Skipper.Agent.AddIn.Outlook
{
    /// <summary>
    /// Reads and edits the column list of an Outlook table view's XML
    /// (&lt;view&gt;&lt;column&gt;&lt;prop&gt;schema name&lt;/prop&gt;...&lt;/column&gt;...&lt;/view&gt;).
    /// </summary>
    internal static class OutlookViewXmlEditor
    {
        public static bool ContainsColumn(string viewXml, string propertySchemaName)
        {
            return XDocument.Parse(viewXml).Root.Elements("column").Any(column => HasProperty(column, propertySchemaName));
        }

        /// <summary>
        /// Puts the column after the last existing column (or at the end of the view), replacing
        /// any column that shows the same property.
        /// </summary>
        public static string AddOrReplaceColumnXml(string viewXml, string columnXml)
        {
            XDocument document = XDocument.Parse(viewXml);
            XElement column = XElement.Parse(columnXml);
            string propertySchemaName = (string)column.Element("prop");
            document.Root.Elements("column").Where(existing => HasProperty(existing, propertySchemaName)).Remove();
            XElement lastColumn = document.Root.Elements("column").LastOrDefault();
            if (lastColumn != null)
            {
                lastColumn.AddAfterSelf(column);
            }
            else
            {
                document.Root.Add(column);
            }

            string body = document.Root.ToString(SaveOptions.DisableFormatting);
            return document.Declaration == null ? body : document.Declaration + Environment.NewLine + body;
        }

        private static bool HasProperty(XElement column, string propertySchemaName)
        {
            return string.Equals(((string)column.Element("prop"))?.Trim(), propertySchemaName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
