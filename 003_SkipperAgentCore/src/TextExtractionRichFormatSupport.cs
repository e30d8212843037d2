/*
 * Turns the bytes of Word, Excel, PowerPoint, PDF, HTML and .eml files into plain display text,
 * and offers extension tests that tell a caller which extractor to use. Each Extract method wraps
 * the bytes in a read-only MemoryStream and opens it with the matching library: the Open XML SDK,
 * PdfPig, HtmlAgilityPack or MsgReader. It then walks the content in document order and writes
 * labelled sections such as "worksheet:", "slide:", "page:" or "title:", while .eml content is
 * handed to a shared message formatter instead. Most text passes through NormalizeReadableLine,
 * which flattens a fragment to one line, or NormalizeBlockText, which keeps line structure but
 * folds runs of blank lines into one. Spreadsheets take the longest path: a date style set is
 * built once per workbook, each row becomes a column-aligned list of cell strings, and each sheet
 * becomes a Markdown table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Page = UglyToad.PdfPig.Content.Page;
using HtmlAgilityPack;
using MsgReader.Mime;
using MsgReader.Mime.Header;

namespace Skipper.Agent.Core
{
    /// <summary>
    /// Stateless static helpers. Section labels are written with StringBuilder.AppendLine, so they
    /// end with Environment.NewLine, while lines inside one extracted block are joined with "\n".
    /// The spreadsheet, presentation, PDF and HTML extractors call TrimEnd on their result, so no
    /// trailing newline remains.
    /// </summary>
    internal static class TextExtractionRichFormatSupport
    {
        // Highest column number a worksheet can hold (column XFD).
        private const int MaxWorksheetColumnNumber = 16384;
        /// <summary>
        /// Returns true when the file extension should be routed to the Word Open XML reader.
        /// Supports only `.docx`, `.docm`, `.dotx`, and `.dotm`.
        /// </summary>
        public static bool IsWordOpenXmlExtension(string extension)
        {
            // The extension must include its leading dot and is compared ignoring case, so ".DOCX"
            // matches but "docx" does not. A null or blank extension returns false.
            return TextExtractionRichFormatSupport.IsOneOf(extension, ".docx", ".docm", ".dotx", ".dotm");
        }

        /// <summary>
        /// Returns true when the file extension should be routed to the Excel Open XML reader.
        /// Supports only `.xlsx`, `.xlsm`, `.xltx`, and `.xltm`.
        /// </summary>
        public static bool IsSpreadsheetOpenXmlExtension(string extension)
        {
            return TextExtractionRichFormatSupport.IsOneOf(extension, ".xlsx", ".xlsm", ".xltx", ".xltm");
        }

        /// <summary>
        /// Returns true when the file extension should be routed to the PowerPoint Open XML reader.
        /// Supports only `.pptx`, `.pptm`, `.ppsx`, `.ppsm`, `.potx`, and `.potm`.
        /// </summary>
        public static bool IsPresentationOpenXmlExtension(string extension)
        {
            return TextExtractionRichFormatSupport.IsOneOf(extension, ".pptx", ".pptm", ".ppsx", ".ppsm", ".potx", ".potm");
        }

        /// <summary>
        /// Returns true when the file extension should be routed to PdfPig text extraction.
        /// </summary>
        public static bool IsPdfExtension(string extension)
        {
            // Unlike the IsOneOf-based checks, a null extension goes straight to string.Equals,
            // which simply compares unequal, so it also yields false.
            return string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true when the file extension should be routed to HtmlAgilityPack text extraction.
        /// </summary>
        public static bool IsHtmlExtension(string extension)
        {
            return TextExtractionRichFormatSupport.IsOneOf(extension, ".htm", ".html");
        }

        /// <summary>
        /// Returns true when the file extension should be routed to the shared .eml formatter.
        /// </summary>
        public static bool IsEmlExtension(string extension)
        {
            return string.Equals(extension, ".eml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts readable text from a Word Open XML package. This is display-only: it
        /// reads the main document body and returns paragraph text only.
        /// </summary>
        public static string ExtractWordText(byte[] bytes)
        {
            // The document is opened read-only (false), and the nested using blocks dispose it
            // before its underlying stream.
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            using (WordprocessingDocument document = WordprocessingDocument.Open(stream, false))
            {
                // A package without a main part, document or body yields an empty string instead
                // of failing later on a null dereference.
                if (document.MainDocumentPart?.Document?.Body == null)
                {
                    return string.Empty;
                }

                List<string> paragraphs = new List<string>();
                // Tracks whether the last entry added was a blank separator, so several empty
                // paragraphs in a row produce only one blank line.
                bool lastWasBlank = false;
                // Descendants, not Elements, is used so that paragraphs nested inside tables and
                // other containers are included, each as its own line in document order.
                foreach (Paragraph paragraph in document.MainDocumentPart.Document.Body.Descendants<Paragraph>())
                {
                    string paragraphText = TextExtractionRichFormatSupport.NormalizeReadableLine(paragraph.InnerText);
                    if (string.IsNullOrWhiteSpace(paragraphText))
                    {
                        // Blank paragraphs before the first text are skipped outright, and later
                        // runs of blanks become at most one empty entry. Example: "A", "", "", "B"
                        // yields "A", "", "B".
                        if (paragraphs.Count > 0 && !lastWasBlank)
                        {
                            paragraphs.Add(string.Empty);
                            lastWasBlank = true;
                        }

                        continue;
                    }

                    paragraphs.Add(paragraphText);
                    lastWasBlank = false;
                }

                // TrimBlankEdges drops the blank entry left by empty final paragraphs, so the text
                // never ends with a separator line.
                return string.Join("\n", TextExtractionRichFormatSupport.TrimBlankEdges(paragraphs));
            }
        }

        /// <summary>
        /// Extracts readable text from an Excel Open XML workbook. This is display-only:
        /// it reads worksheet rows, shared strings, and cached formula results, then renders
        /// each sheet as a bounded Markdown table with escaped user content.
        /// </summary>
        public static string ExtractSpreadsheetText(byte[] bytes)
        {
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(stream, false))
            {
                WorkbookPart workbookPart = document.WorkbookPart;
                // Without a Sheets list there is nothing to enumerate, so the result is an empty
                // string rather than an "(empty)" marker.
                if (workbookPart?.Workbook?.Sheets == null)
                {
                    return string.Empty;
                }

                StringBuilder builder = new StringBuilder();
                SharedStringTablePart sharedStringTable = workbookPart.SharedStringTablePart;
                WorkbookStylesPart styles = workbookPart.WorkbookStylesPart;
                // Built once and shared by every sheet, because a cell's StyleIndex refers to the
                // workbook-wide list of cell formats.
                HashSet<uint> dateStyleIds = TextExtractionRichFormatSupport.BuildDateStyleSet(styles);
                bool wroteSheet = false;

                // Sheets are visited in workbook order, including hidden ones, since sheet
                // visibility is not checked.
                foreach (Sheet sheet in workbookPart.Workbook.Sheets.OfType<Sheet>())
                {
                    // The as-cast leaves worksheetPart null when the relationship points at
                    // another part type, such as a chart sheet. ReadWorksheetRows then returns no
                    // rows, and the sheet is reported as "(empty)".
                    WorksheetPart worksheetPart = workbookPart.GetPartById(sheet.Id) as WorksheetPart;
                    List<List<string>> rows = TextExtractionRichFormatSupport.ReadWorksheetRows(worksheetPart, sharedStringTable, styles, dateStyleIds);
                    if (wroteSheet)
                    {
                        builder.AppendLine();
                    }

                    // A sheet without a name attribute is labelled "Sheet".
                    builder.AppendLine("worksheet: " + (sheet.Name?.Value ?? "Sheet"));
                    if (rows.Count == 0)
                    {
                        builder.AppendLine("(empty)");
                        wroteSheet = true;
                        continue;
                    }

                    // Max is safe here because rows is non-empty and ReadWorksheetRows keeps only
                    // rows with at least one non-blank value. The widest row sets the column
                    // count, so every table line has the same number of cells.
                    int columnCount = rows.Max(row => row.Count);
                    // The header is synthetic (C1, C2, ...) because the first worksheet row is not
                    // assumed to hold headings; it stays an ordinary data row below the divider.
                    builder.AppendLine(TextExtractionRichFormatSupport.BuildMarkdownTableHeader(columnCount));
                    builder.AppendLine(TextExtractionRichFormatSupport.BuildMarkdownTableDivider(columnCount));
                    for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
                    {
                        builder.AppendLine(TextExtractionRichFormatSupport.BuildMarkdownTableRow(rows[rowIndex], columnCount));
                    }

                    wroteSheet = true;
                }

                return builder.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Extracts readable text from a PowerPoint Open XML presentation. This is
        /// display-only: it reads slide shapes and speaker notes and promotes a simple title
        /// placeholder when present.
        /// </summary>
        public static string ExtractPresentationText(byte[] bytes)
        {
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            using (PresentationDocument document = PresentationDocument.Open(stream, false))
            {
                // Without a slide list there are no slides to read, so an empty string is
                // returned.
                if (document.PresentationPart?.Presentation?.SlideIdList == null)
                {
                    return string.Empty;
                }

                StringBuilder builder = new StringBuilder();
                int slideIndex = 0;

                foreach (SlideId slideId in document.PresentationPart.Presentation.SlideIdList.Elements<SlideId>())
                {
                    // A relationship that does not resolve to a SlidePart, or a part without a
                    // Slide, is skipped without using up a slide number.
                    SlidePart slidePart = document.PresentationPart.GetPartById(slideId.RelationshipId) as SlidePart;
                    if (slidePart?.Slide == null)
                    {
                        continue;
                    }

                    // Only slides that are actually read are counted, so the "slide: N" numbers
                    // stay consecutive even when a listed slide is skipped.
                    slideIndex++;
                    // The blank line goes only between slides, because builder is still empty when
                    // the first slide's marker is written.
                    if (builder.Length > 0)
                    {
                        builder.AppendLine();
                    }

                    builder.AppendLine("slide: " + slideIndex.ToString(CultureInfo.InvariantCulture));

                    string titleText = null;
                    List<string> bodyBlocks = new List<string>();
                    // Descendants includes shapes inside group shapes. Pictures and other elements
                    // that are not Shape are not visited, and shapes without a text body yield
                    // null and are skipped.
                    foreach (Shape shape in slidePart.Slide.Descendants<Shape>())
                    {
                        string shapeText = TextExtractionRichFormatSupport.ExtractPresentationShapeText(shape);
                        if (string.IsNullOrWhiteSpace(shapeText))
                        {
                            continue;
                        }

                        // Only the first title or centered-title placeholder that has text becomes
                        // the title. A later title shape is kept as an ordinary body block.
                        if (string.IsNullOrWhiteSpace(titleText) && TextExtractionRichFormatSupport.IsTitleShape(shape))
                        {
                            titleText = shapeText;
                            continue;
                        }

                        bodyBlocks.Add(shapeText);
                    }

                    if (!string.IsNullOrWhiteSpace(titleText))
                    {
                        builder.AppendLine("title: " + titleText);
                        // The title line is always followed by a blank line, even when no body or
                        // notes follow; the final TrimEnd removes it only on the last slide.
                        builder.AppendLine();
                    }

                    for (int blockIndex = 0; blockIndex < bodyBlocks.Count; blockIndex++)
                    {
                        if (blockIndex > 0)
                        {
                            builder.AppendLine();
                        }

                        builder.AppendLine(bodyBlocks[blockIndex]);
                    }

                    string notesText = TextExtractionRichFormatSupport.ExtractPresentationNotesText(slidePart);
                    if (!string.IsNullOrWhiteSpace(notesText))
                    {
                        // The separator before "notes:" is added only when something was written
                        // after the slide marker. With neither title nor body, the notes heading
                        // follows the marker directly.
                        if (bodyBlocks.Count > 0 || !string.IsNullOrWhiteSpace(titleText))
                        {
                            builder.AppendLine();
                        }

                        builder.AppendLine("notes:");
                        builder.AppendLine(notesText);
                    }
                }

                return builder.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Extracts readable text from a PDF using PdfPig. This is display-only: pages are
        /// emitted in document order and each page is prefixed with a page marker. A page
        /// header is written even when a page yields no text.
        /// </summary>
        public static string ExtractPdfText(byte[] bytes)
        {
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            using (PdfDocument document = PdfDocument.Open(stream))
            {
                StringBuilder builder = new StringBuilder();
                // Pages come from GetPages in document order. Each page's text goes through
                // NormalizeBlockText, which unifies line endings, folds blank runs and trims the
                // edges.
                foreach (Page page in document.GetPages())
                {
                    string pageText = TextExtractionRichFormatSupport.NormalizeBlockText(page.Text);
                    if (builder.Length > 0)
                    {
                        builder.AppendLine();
                    }

                    // The marker uses the page's own 1-based Number rather than a running counter.
                    builder.AppendLine("page: " + page.Number.ToString(CultureInfo.InvariantCulture));
                    // An empty page leaves only its marker; the blank line before the text is
                    // written only when text exists.
                    if (!string.IsNullOrWhiteSpace(pageText))
                    {
                        builder.AppendLine();
                        builder.AppendLine(pageText);
                    }
                }

                return builder.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Extracts readable text from an HTML document using HtmlAgilityPack for parsing and
        /// DeEntitize for entity decoding. This is display-only: footer, script, style and
        /// noscript content is dropped, body text is emitted as plain text, and only the
        /// document title is retained as metadata.
        /// </summary>
        public static string ExtractHtmlText(byte[] bytes)
        {
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            {
                HtmlDocument document = new HtmlDocument { OptionWriteEmptyNodes = false };
                document.Load(stream);

                // Unwanted elements are removed before the title and body are read, so their text
                // cannot leak into either. Each call runs its own XPath query over the current
                // tree, so the order of removal does not matter.
                TextExtractionRichFormatSupport.RemoveNodes(document, "//footer");
                TextExtractionRichFormatSupport.RemoveNodes(document, "//script");
                TextExtractionRichFormatSupport.RemoveNodes(document, "//style");
                TextExtractionRichFormatSupport.RemoveNodes(document, "//noscript");

                // The first title element anywhere in the document is used. Entities are decoded
                // before Trim, so a title made only of &nbsp; becomes U+00A0, trims to nothing,
                // and writes no title line.
                string title = HtmlEntity.DeEntitize(document.DocumentNode.SelectSingleNode("//title")?.InnerText ?? string.Empty).Trim();
                // Without a body element the whole document node is read, so head text such as the
                // title can also appear in the body. Decoding comes before NormalizeBlockText so
                // that &nbsp; becomes U+00A0, which NormalizeBlockText then maps to an ordinary
                // space.
                string bodyText = HtmlEntity.DeEntitize((document.DocumentNode.SelectSingleNode("//body") ?? document.DocumentNode).InnerText ?? string.Empty);
                bodyText = TextExtractionRichFormatSupport.NormalizeBlockText(bodyText);

                StringBuilder builder = new StringBuilder();
                // A title with no body produces only the "title:" line, and a body with no title
                // produces only the body. With neither, the result is empty.
                if (!string.IsNullOrWhiteSpace(title))
                {
                    builder.AppendLine("title: " + title);
                    if (!string.IsNullOrWhiteSpace(bodyText))
                    {
                        builder.AppendLine();
                    }
                }

                if (!string.IsNullOrWhiteSpace(bodyText))
                {
                    builder.Append(bodyText);
                }

                return builder.ToString().TrimEnd();
            }
        }

        /// <summary>
        /// Extracts readable text from an .eml message using MsgReader. The subject, sender,
        /// recipients, sent date, body text and attachment names are passed to the shared
        /// message formatter.
        /// </summary>
        public static string ExtractEmlText(byte[] bytes)
        {
            using (MemoryStream stream = TextExtractionRichFormatSupport.CreateReadableStream(bytes))
            {
                Message message = new Message(stream, true);
                // Every field passes through a normalizer or formatter that accepts null, so
                // missing headers become empty strings or null rather than exceptions. From is
                // preferred over Sender for the display name, the plain-text body is preferred
                // over the HTML body, and each address is used in its Raw form.
                OutlookPromptMessageData model = new OutlookPromptMessageData
                {
                    ItemKind = "Email message file",
                    Subject = TextExtractionRichFormatSupport.NormalizeReadableLine(message.Headers?.Subject),
                    SenderDisplayName = TextExtractionRichFormatSupport.NormalizeReadableLine(message.Headers?.From?.Raw ?? message.Headers?.Sender?.Raw),
                    To = TextExtractionRichFormatSupport.JoinMimeAddresses(message.Headers?.To),
                    Cc = TextExtractionRichFormatSupport.JoinMimeAddresses(message.Headers?.Cc),
                    Bcc = TextExtractionRichFormatSupport.JoinMimeAddresses(message.Headers?.Bcc),
                    SentOn = TextExtractionRichFormatSupport.FormatMimeDate(message.Headers?.DateSent),
                    BodyText = TextExtractionRichFormatSupport.NormalizeBlockText(message.TextBody?.GetBodyAsText() ?? message.HtmlBody?.GetBodyAsText())
                };

                // Attachments are filled in separately because only attachments with a usable name
                // are listed and counted.
                TextExtractionRichFormatSupport.PopulateMimeAttachmentDetails(model, message.Attachments);
                // The layout of the final text comes entirely from EmbeddedMessageTextFormatter.
                return new EmbeddedMessageTextFormatter().Format(model);
            }
        }

        /// <summary>
        /// Reads every row of one worksheet into column-aligned cell strings and drops rows whose
        /// values are all blank. Rows are taken in document order and their row number is not used,
        /// so dropped or absent rows leave no gap in the output. A null part or worksheet gives an
        /// empty list.
        /// </summary>
        private static List<List<string>> ReadWorksheetRows(WorksheetPart worksheetPart, SharedStringTablePart sharedStringTable, WorkbookStylesPart styles, HashSet<uint> dateStyleIds)
        {
            List<List<string>> rows = new List<List<string>>();
            if (worksheetPart?.Worksheet == null)
            {
                return rows;
            }

            foreach (Row row in worksheetPart.Worksheet.Descendants<Row>())
            {
                List<string> renderedRow = TextExtractionRichFormatSupport.RenderRowValues(row, sharedStringTable, styles, dateStyleIds);
                if (renderedRow.Count == 0 || renderedRow.All(string.IsNullOrWhiteSpace))
                {
                    continue;
                }

                rows.Add(renderedRow);
            }

            return rows;
        }

        /// <summary>
        /// Places each cell at the position named by its reference, filling skipped columns with
        /// empty strings, then drops trailing blank values. Example: cells A1="x" and C1="z" give
        /// ["x", "", "z"]. Because blanksToInsert is clamped at zero, a cell whose reference is
        /// missing or goes backwards is simply appended at the next position.
        /// </summary>
        private static List<string> RenderRowValues(Row row, SharedStringTablePart sharedStringTable, WorkbookStylesPart styles, HashSet<uint> dateStyleIds)
        {
            List<string> values = new List<string>();
            int nextColumnIndex = 1;
            foreach (Cell cell in row.Elements<Cell>())
            {
                int columnIndex = TextExtractionRichFormatSupport.GetColumnIndexFromCellReference(cell.CellReference);
                int blanksToInsert = Math.Max(0, columnIndex - nextColumnIndex);
                for (int i = 0; i < blanksToInsert; i++)
                {
                    values.Add(string.Empty);
                }

                nextColumnIndex = columnIndex + 1;
                values.Add(TextExtractionRichFormatSupport.GetCellText(cell, sharedStringTable, styles, dateStyleIds) ?? string.Empty);
            }

            // Trailing blanks are removed so that the widest row, and with it the table width, is
            // set by real content rather than by empty styled cells.
            while (values.Count > 0)
            {
                if (!string.IsNullOrWhiteSpace(values[values.Count - 1]))
                {
                    break;
                }

                values.RemoveAt(values.Count - 1);
            }

            return values;
        }

        /// <summary>
        /// Records which cell format indexes show dates, because a date cell stores only a serial
        /// number and its style is the only hint. A style counts when its format id is in the
        /// built-in set or belongs to a custom format whose code passes LooksLikeDateFormat. Styles
        /// without a NumberFormatId add nothing, and a workbook without cell formats yields an
        /// empty set.
        /// </summary>
        private static HashSet<uint> BuildDateStyleSet(WorkbookStylesPart styles)
        {
            HashSet<uint> dateStyleIds = new HashSet<uint>();
            if (styles?.Stylesheet?.CellFormats == null)
            {
                return dateStyleIds;
            }

            // Range(14, 9) yields 14 to 22 and Range(27, 10) yields 27 to 36; with 45, 46 and 47
            // added, that makes 22 ids.
            HashSet<uint> builtInDateFormatIds = new HashSet<uint>(Enumerable.Range(14, 9).Select(index => (uint)index).Concat(Enumerable.Range(27, 10).Select(index => (uint)index)).Concat(new uint[] { 45, 46, 47 }));
            Dictionary<uint, string> customFormatById = new Dictionary<uint, string>();
            if (styles.Stylesheet.NumberingFormats != null)
            {
                foreach (DocumentFormat.OpenXml.Spreadsheet.NumberingFormat numberingFormat in styles.Stylesheet.NumberingFormats.OfType<DocumentFormat.OpenXml.Spreadsheet.NumberingFormat>())
                {
                    if (numberingFormat.NumberFormatId == null || string.IsNullOrWhiteSpace(numberingFormat.FormatCode?.Value))
                    {
                        continue;
                    }

                    // A later entry with the same id overwrites an earlier one, and entries
                    // missing an id or a code are skipped.
                    customFormatById[numberingFormat.NumberFormatId.Value] = numberingFormat.FormatCode.Value;
                }
            }

            // The loop counter is the style index because Cell.StyleIndex addresses CellFormats by
            // position. Children that are not a CellFormat fall out through the as-cast but still
            // take up an index.
            for (uint styleIndex = 0; styleIndex < styles.Stylesheet.CellFormats.ChildElements.Count; styleIndex++)
            {
                CellFormat cellFormat = styles.Stylesheet.CellFormats.ChildElements[(int)styleIndex] as CellFormat;
                if (cellFormat?.NumberFormatId == null)
                {
                    continue;
                }

                uint numberFormatId = cellFormat.NumberFormatId.Value;
                // Built-in ids are checked first, so a custom code registered under a built-in id
                // is never examined.
                if (builtInDateFormatIds.Contains(numberFormatId))
                {
                    dateStyleIds.Add(styleIndex);
                    continue;
                }

                if (customFormatById.TryGetValue(numberFormatId, out string formatCode) && TextExtractionRichFormatSupport.LooksLikeDateFormat(formatCode))
                {
                    dateStyleIds.Add(styleIndex);
                }
            }

            return dateStyleIds;
        }

        /// <summary>
        /// Resolves one cell to display text by data type: inline strings first, then shared
        /// strings, then booleans, and otherwise the cached value, which for a formula cell is its
        /// last computed result. Numbers under a date style become date strings. Null is returned
        /// for an empty value or an unresolvable shared string, and RenderRowValues turns that null
        /// into an empty string.
        /// </summary>
        private static string GetCellText(Cell cell, SharedStringTablePart sharedStringTable, WorkbookStylesPart styles, HashSet<uint> dateStyleIds)
        {
            if (cell == null)
            {
                return null;
            }

            if (cell.DataType != null && cell.DataType.Value == CellValues.InlineString)
            {
                // A single t element holds the whole string; otherwise the rich text is stored as
                // runs, which are concatenated below.
                if (cell.InlineString?.Text != null)
                {
                    return TextExtractionRichFormatSupport.NormalizeReadableLine(cell.InlineString.Text.Text);
                }

                // Runs whose text is null or whitespace only are left out before joining.
                IEnumerable<string> runtimeText = cell.InlineString?
                    .Elements<DocumentFormat.OpenXml.Spreadsheet.Run>()
                    .Select(run => run.Text?.Text)
                    .Where(text => !string.IsNullOrWhiteSpace(text));

                return TextExtractionRichFormatSupport.NormalizeReadableLine(string.Join(string.Empty, runtimeText ?? Enumerable.Empty<string>()));
            }

            if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
            {
                // With no shared string table, the stored index itself is returned as the cell
                // text.
                if (sharedStringTable?.SharedStringTable == null)
                {
                    return TextExtractionRichFormatSupport.NormalizeReadableLine(cell.CellValue?.InnerText);
                }

                // The value must parse as an invariant integer within the table's bounds, so an
                // invalid or out-of-range index yields null and renders as a blank cell. Example:
                // index "3" in a table of 3 items fails the bound check.
                if (int.TryParse(cell.CellValue?.InnerText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int sharedStringIndex) &&
                    sharedStringIndex >= 0 &&
                    sharedStringIndex < sharedStringTable.SharedStringTable.ChildElements.Count)
                {
                    // Shared strings are addressed by position among the table's children, and a
                    // child that is not a SharedStringItem gives null.
                    SharedStringItem sharedStringItem = sharedStringTable.SharedStringTable.ChildElements[sharedStringIndex] as SharedStringItem;
                    if (sharedStringItem == null)
                    {
                        return null;
                    }

                    if (sharedStringItem.Text != null)
                    {
                        return TextExtractionRichFormatSupport.NormalizeReadableLine(sharedStringItem.Text.Text);
                    }

                    IEnumerable<string> runtimeText = sharedStringItem
                        .Elements<DocumentFormat.OpenXml.Spreadsheet.Run>()
                        .Select(run => run.Text?.Text)
                        .Where(text => !string.IsNullOrWhiteSpace(text));

                    return TextExtractionRichFormatSupport.NormalizeReadableLine(string.Join(string.Empty, runtimeText));
                }

                return null;
            }

            if (cell.DataType != null && cell.DataType.Value == CellValues.Boolean)
            {
                string rawBoolean = cell.CellValue?.InnerText;
                // Boolean cells store "1" or "0"; any other value, including null, is passed
                // through unchanged.
                return rawBoolean == "1" ? "TRUE" : rawBoolean == "0" ? "FALSE" : rawBoolean;
            }

            string rawValue = cell.CellValue?.InnerText;
            // Any other cell type with no cached value yields null and renders as blank.
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return null;
            }

            // Only numeric values under a date style are converted. NumberStyles.Any with the
            // invariant culture also accepts forms such as exponent notation, for example "4.5E4".
            if (cell.StyleIndex != null && dateStyleIds.Contains(cell.StyleIndex.Value) && double.TryParse(rawValue, NumberStyles.Any, CultureInfo.InvariantCulture, out double oaDate))
            {
                try
                {
                    // FromOADate reads the value as an OLE Automation date with the fraction as
                    // the time of day, so a value ending in .5 yields 12:00:00. Serials out of
                    // range throw ArgumentException, which is caught below.
                    DateTime date = DateTime.FromOADate(oaDate);
                    return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                }
                catch (ArgumentException)
                {
                    // Fall through to the raw numeric value when the cached date is not representable.
                }
            }

            // Values that are not dates, including text and error codes, are returned as stored
            // after whitespace normalization. Numbers therefore keep their raw form, such as
            // "0.1", rather than the cell's display format.
            return TextExtractionRichFormatSupport.NormalizeReadableLine(rawValue);
        }

        /// <summary>
        /// Converts the letter prefix of a reference such as "B7" into a 1-based column number,
        /// stopping at the first character that is not a letter. The letters are read as bijective
        /// base 26, so "AA3" gives 1×26+1 = 27 and "XFD" gives 16384. Empty references, references
        /// without a leading letter such as "$A$1", and values past the column limit all fall back
        /// to 1.
        /// </summary>
        private static int GetColumnIndexFromCellReference(string cellReference)
        {
            if (string.IsNullOrWhiteSpace(cellReference))
            {
                return 1;
            }

            int columnNumber = 0;
            for (int index = 0; index < cellReference.Length; index++)
            {
                char ch = cellReference[index];
                if (ch >= 'A' && ch <= 'Z')
                {
                    columnNumber = (columnNumber * 26) + (ch - 'A' + 1);
                    // The limit is checked after each letter, so a long run of letters is rejected
                    // before the int can overflow.
                    if (columnNumber > TextExtractionRichFormatSupport.MaxWorksheetColumnNumber)
                    {
                        return 1;
                    }

                    continue;
                }

                if (ch >= 'a' && ch <= 'z')
                {
                    columnNumber = (columnNumber * 26) + (ch - 'a' + 1);
                    if (columnNumber > TextExtractionRichFormatSupport.MaxWorksheetColumnNumber)
                    {
                        return 1;
                    }

                    continue;
                }

                break;
            }

            return Math.Max(columnNumber, 1);
        }

        /// <summary>
        /// Any of the letters y, m, d, h or s in the code, in any case, outside bracketed tags and
        /// quoted text, makes the format count as a date. Elapsed-time tags such as [h] are kept.
        /// </summary>
        private static bool LooksLikeDateFormat(string formatCode)
        {
            if (string.IsNullOrWhiteSpace(formatCode))
            {
                return false;
            }

            // The pattern deletes bracketed sections unless they contain only h, m or s letters,
            // and it deletes double-quoted literals. Example: "[Blue]yyyy" loses its colour tag
            // and still counts as a date, "[Red]0.00" becomes "0.00" and does not count, and
            // "[h]:mm" is kept whole and counts.
            string normalized = Regex.Replace(formatCode, "\\[(?![hHmMsS]+\\])[^\\]]*\\]|\"[^\"]*\"", string.Empty).ToLowerInvariant();
            // Example: "0.00 \"days\"" loses the quoted word and returns false.
            return normalized.Contains("y") || normalized.Contains("m") || normalized.Contains("d") || normalized.Contains("h") || normalized.Contains("s");
        }

        private static string BuildMarkdownTableHeader(int columnCount)
        {
            // Header cells are named by position; for example, a columnCount of 3 gives "| C1 | C2
            // | C3 |".
            string headerCells = string.Join(" | ", Enumerable.Range(1, columnCount).Select(index => "C" + index.ToString(CultureInfo.InvariantCulture)));
            return "| " + headerCells + " |";
        }

        private static string BuildMarkdownTableDivider(int columnCount)
        {
            string dividerCells = string.Join(" | ", Enumerable.Range(1, columnCount).Select(_ => "---"));
            return "| " + dividerCells + " |";
        }

        private static string BuildMarkdownTableRow(IReadOnlyList<string> values, int columnCount)
        {
            // Rows shorter than columnCount are padded with empty cells, so every line has as many
            // cells as the header.
            IEnumerable<string> renderedValues = Enumerable.Range(0, columnCount).Select(index => index < values.Count ? TextExtractionRichFormatSupport.EscapeMarkdownTableCell(values[index]) : string.Empty);
            return "| " + string.Join(" | ", renderedValues) + " |";
        }

        private static string EscapeMarkdownTableCell(string value)
        {
            string normalized = TextExtractionRichFormatSupport.NormalizeReadableLine(value) ?? string.Empty;
            // Backslashes are doubled before pipes are escaped, so the backslash added for "|" is
            // not doubled itself. Example: a\|b becomes a\\\|b.
            return normalized.Replace("\\", "\\\\").Replace("|", "\\|").Replace("\n", "<br>");
        }

        /// <summary>
        /// Joins the shape's non-empty paragraphs with "\n", flattening each paragraph to one line.
        /// Returns null when the shape has no text body, and an empty string when the body has no
        /// text.
        /// </summary>
        private static string ExtractPresentationShapeText(Shape shape)
        {
            if (shape?.TextBody == null)
            {
                return null;
            }

            List<string> paragraphs = new List<string>();
            foreach (DocumentFormat.OpenXml.Drawing.Paragraph paragraph in shape.TextBody.Elements<DocumentFormat.OpenXml.Drawing.Paragraph>())
            {
                // Concatenating every Text descendant gathers the text of all runs and fields in
                // the paragraph, in order.
                string paragraphText = string.Concat(paragraph.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Select(text => text.Text));
                paragraphText = TextExtractionRichFormatSupport.NormalizeReadableLine(paragraphText);
                if (!string.IsNullOrWhiteSpace(paragraphText))
                {
                    paragraphs.Add(paragraphText);
                }
            }

            return string.Join("\n", paragraphs);
        }

        /// <summary>
        /// A shape counts as a title only if its placeholder element declares the title or
        /// centered-title type; placeholders without an explicit type are not treated as titles.
        /// </summary>
        private static bool IsTitleShape(Shape shape)
        {
            PlaceholderShape placeholderShape = shape?.NonVisualShapeProperties?.ApplicationNonVisualDrawingProperties?.GetFirstChild<PlaceholderShape>();
            if (placeholderShape?.Type == null)
            {
                return false;
            }

            return placeholderShape.Type.Value == PlaceholderValues.Title || placeholderShape.Type.Value == PlaceholderValues.CenteredTitle;
        }

        /// <summary>
        /// Gathers the text of every shape on the slide's notes page and returns null when the
        /// slide has no notes part.
        /// </summary>
        private static string ExtractPresentationNotesText(SlidePart slidePart)
        {
            if (slidePart?.NotesSlidePart?.NotesSlide == null)
            {
                return null;
            }

            List<string> notesParagraphs = new List<string>();
            foreach (Shape shape in slidePart.NotesSlidePart.NotesSlide.Descendants<Shape>())
            {
                string shapeText = TextExtractionRichFormatSupport.ExtractPresentationShapeText(shape);
                if (!string.IsNullOrWhiteSpace(shapeText))
                {
                    notesParagraphs.Add(shapeText);
                }
            }

            // Shape texts are joined with a blank line, and NormalizeBlockText then folds longer
            // blank runs and trims the ends. An empty list yields an empty string.
            return TextExtractionRichFormatSupport.NormalizeBlockText(string.Join("\n\n", notesParagraphs));
        }

        /// <summary>
        /// SelectNodes returns null rather than an empty collection when nothing matches. The
        /// matches form a collection built before the loop, so removing nodes does not disturb the
        /// iteration.
        /// </summary>
        private static void RemoveNodes(HtmlDocument document, string xpath)
        {
            IEnumerable<HtmlNode> nodes = document.DocumentNode.SelectNodes(xpath);
            foreach (HtmlNode node in nodes ?? Enumerable.Empty<HtmlNode>())
            {
                node.Remove();
            }
        }

        /// <summary>
        /// Adds the name of each attachment, trying the file name first, then the content type's
        /// name, then its name parameter. A null target or attachment list leaves the model
        /// unchanged.
        /// </summary>
        private static void PopulateMimeAttachmentDetails(OutlookPromptMessageData target, IEnumerable<MessagePart> attachments)
        {
            if (target == null || attachments == null)
            {
                return;
            }

            foreach (MessagePart attachment in attachments)
            {
                string attachmentName = attachment?.FileName ?? attachment?.ContentType?.Name ?? attachment?.ContentType?.Parameters?["name"];
                string normalizedName = TextExtractionRichFormatSupport.NormalizeReadableLine(attachmentName);
                if (!string.IsNullOrWhiteSpace(normalizedName))
                {
                    target.AttachmentNames.Add(normalizedName);
                }
            }

            // The count is taken from the name list, so unnamed attachments are not counted.
            // Example: three attachments, one of them unnamed, give two names and a count of 2.
            target.AttachmentCount = target.AttachmentNames.Count;
        }

        /// <summary>
        /// Joins the normalized Raw forms of the addresses with "; " and skips blank ones. A null
        /// list, or a list with no usable address, yields null rather than an empty string.
        /// </summary>
        private static string JoinMimeAddresses(IEnumerable<RfcMailAddress> addresses)
        {
            if (addresses == null)
            {
                return null;
            }

            List<string> values = addresses
                .Select(address => TextExtractionRichFormatSupport.NormalizeReadableLine(address?.Raw))
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .ToList();

            return values.Count == 0 ? null : string.Join("; ", values);
        }

        private static string FormatMimeDate(DateTimeOffset? value)
        {
            // A missing value or default(DateTimeOffset) counts as no date and gives null.
            // Otherwise the round-trip "O" format keeps the offset, so the text ends with
            // something like "+02:00".
            return value.HasValue && value.Value != default ? value.Value.ToString("O", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Keeps line structure while cleaning each line: it unifies line endings, turns no-break
        /// spaces into spaces, strips zero-width characters and the BOM, normalizes each line,
        /// folds runs of blank lines into one and trims blank lines at both ends. Example: "\r\n a
        /// b\r\n\r\n\r\nc\n" becomes "a b\n\nc". Null or whitespace input returns an empty string.
        /// </summary>
        private static string NormalizeBlockText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // "\r\n" is replaced before lone "\r", so a Windows line break counts once while an
            // old-style "\r" still breaks the line. Zero-width characters are removed rather than
            // turned into spaces, so they never split a word.
            string normalized = (text ?? string.Empty)
                .Replace('\u00A0', ' ')
                .Replace("\r\n", "\n")
                .Replace('\r', '\n')
                .Replace("\u200B", string.Empty)
                .Replace("\u200C", string.Empty)
                .Replace("\u200D", string.Empty)
                .Replace("\uFEFF", string.Empty);

            List<string> lines = new List<string>();
            bool lastWasBlank = false;
            using (StringReader reader = new StringReader(normalized))
            {
                string lineText;
                while ((lineText = reader.ReadLine()) != null)
                {
                    string cleanedLine = TextExtractionRichFormatSupport.NormalizeReadableLine(lineText);
                    if (string.IsNullOrWhiteSpace(cleanedLine))
                    {
                        if (lines.Count > 0 && !lastWasBlank)
                        {
                            lines.Add(string.Empty);
                            lastWasBlank = true;
                        }

                        continue;
                    }

                    lines.Add(cleanedLine);
                    lastWasBlank = false;
                }
            }

            return string.Join("\n", TextExtractionRichFormatSupport.TrimBlankEdges(lines));
        }

        /// <summary>
        /// Control characters below 0x20 are removed, except whitespace such as tab and line
        /// breaks. Any run of whitespace becomes one space, and the result is trimmed. Null or
        /// whitespace input returns an empty string, never null.
        /// </summary>
        private static string NormalizeReadableLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder(text.Length);
            bool lastWasSpace = false;
            foreach (char ch in text)
            {
                if (ch < 0x20 && !char.IsWhiteSpace(ch))
                {
                    continue;
                }

                // char.IsWhiteSpace also covers line breaks and Unicode spaces such as U+00A0, so
                // a multi-line string comes out as a single line.
                if (char.IsWhiteSpace(ch))
                {
                    if (!lastWasSpace)
                    {
                        builder.Append(' ');
                        lastWasSpace = true;
                    }

                    continue;
                }

                builder.Append(ch);
                lastWasSpace = false;
            }

            return builder.ToString().Trim();
        }

        /// <summary>
        /// Returns a new list without leading and trailing blank entries, keeping blanks in
        /// between; an empty or all-blank list gives an empty list. Example: ["", "a", "", "b", ""]
        /// gives ["a", "", "b"].
        /// </summary>
        private static List<string> TrimBlankEdges(List<string> lines)
        {
            int start = 0;
            while (start < lines.Count && string.IsNullOrWhiteSpace(lines[start]))
            {
                start++;
            }

            int end = lines.Count - 1;
            while (end >= start && string.IsNullOrWhiteSpace(lines[end]))
            {
                end--;
            }

            return start <= end ? lines.GetRange(start, (end - start) + 1) : new List<string>();
        }

        private static MemoryStream CreateReadableStream(byte[] bytes)
        {
            // A null array becomes an empty stream. Passing false for writable makes the stream
            // read-only, so no reader can change the caller's bytes.
            return new MemoryStream(bytes ?? Array.Empty<byte>(), false);
        }

        private static bool IsOneOf(string value, params string[] candidates)
        {
            // Comparison is ordinal and ignores case, and the scan returns on the first match.
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            for (int i = 0; i < candidates.Length; i++)
            {
                if (string.Equals(value, candidates[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
