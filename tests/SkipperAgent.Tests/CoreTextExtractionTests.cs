/*
 * Builds small DOCX, PDF and EML files in memory and passes each to TextExtractionService.Extract
 * with a matching file name, then checks the extracted text. The DOCX comes from OpenXML, the PDF
 * from PdfPig and the EML from a hand-written MIME string. The service gets only the stream and
 * the name, so the extension is the only format hint each test supplies.
 */
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Skipper.Agent.Core;
using PageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace SkipperAgent.Tests
{
    public class CoreTextExtractionTests
    {
        private readonly TextExtractionService service = new TextExtractionService();

        [Fact]
        public void Docx_ParagraphTextIsExtracted()
        {
            var stream = new MemoryStream();
            // The package is written to stream when the document is disposed. Its bytes are
            // therefore copied into a fresh MemoryStream only after the using block, which also
            // starts that stream at position 0.
            using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document, true))
            {
                document.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Quarterly budget review")))));
            }

            var result = service.Extract(new MemoryStream(stream.ToArray()), "notes.docx");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("Quarterly budget review", result.TextContent);
        }

        [Fact]
        public void Pdf_PageTextIsExtractedWithPageMarker()
        {
            // Helvetica is a standard 14 PDF font, so the builder needs no font file. The text is
            // placed on A4 page 1 at point (50, 700) in 12-point size.
            var builder = new PdfDocumentBuilder();
            PdfDocumentBuilder.AddedFont font = builder.AddStandard14Font(Standard14Font.Helvetica);
            builder.AddPage(PageSize.A4).AddText("Invoice 4711", 12, new PdfPoint(50, 700), font);

            var result = service.Extract(new MemoryStream(builder.Build()), "invoice.pdf");

            Assert.True(result.Success, result.ErrorMessage);
            // The extracted text labels each page, so the single page yields "page: 1".
            Assert.Contains("page: 1", result.TextContent);
            Assert.Contains("Invoice 4711", result.TextContent);
        }

        [Fact]
        public void Eml_HeadersBodyAndAttachmentNamesAreFormatted()
        {
            // The message is multipart/mixed with boundary b1: a UTF-8 plain-text body and a text
            // attachment named agenda.txt. The attachment's name must appear in the output, while
            // its content "items" is not checked.
            string eml = "From: Anna Berg <anna@example.com>\r\nTo: bob@example.com\r\nSubject: Offsite plan\r\nDate: Mon, 2 Jun 2025 10:00:00 +0000\r\nMIME-Version: 1.0\r\n"
                + "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n"
                + "--b1\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nWe meet at nine.\r\n"
                + "--b1\r\nContent-Type: text/plain; name=\"agenda.txt\"\r\nContent-Disposition: attachment; filename=\"agenda.txt\"\r\n\r\nitems\r\n--b1--\r\n";

            var result = service.Extract(new MemoryStream(Encoding.UTF8.GetBytes(eml)), "offsite.eml");

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Contains("Subject: Offsite plan", result.TextContent);
            Assert.Contains("anna@example.com", result.TextContent);
            Assert.Contains("agenda.txt", result.TextContent);
            Assert.Contains("We meet at nine.", result.TextContent);
        }
    }
}
