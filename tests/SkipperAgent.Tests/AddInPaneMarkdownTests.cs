/*
 * Checks that MarkdownHtmlFragmentConverter turns headings, paragraphs with line breaks, bold,
 * italic, inline code, lists, links and fenced code into an HTML fragment while encoding HTML in
 * the text. A link whose target is javascript: keeps only its text.
 */
using Skipper.Agent.AddIn.Utils;
using Xunit;

namespace SkipperAgent.Tests
{
    public class AddInPaneMarkdownTests
    {
        [Fact]
        public void Convert_FormatsBlocksAndInlineAndEncodesText()
        {
            string html = MarkdownHtmlFragmentConverter.Convert(
                "## Plan\nFirst <b> line\nsecond **bold** and `a<b`\n\n- [Open](addin://open-settings?page=about)\n- *soon*\n\n```\nx < y\n```");

            Assert.Equal(
                "<h2>Plan</h2><p>First &lt;b&gt; line<br/>second <strong>bold</strong> and <code>a&lt;b</code></p>"
                + "<ul><li><a href=\"addin://open-settings?page=about\">Open</a></li><li><em>soon</em></li></ul>"
                + "<pre><code>x &lt; y</code></pre>",
                html);
        }

        [Fact]
        public void Convert_LinkWithScriptTarget_KeepsOnlyTheText()
        {
            // The converter drops the anchor but keeps the paragraph and the link text.
            Assert.Equal("<p>click</p>", MarkdownHtmlFragmentConverter.Convert("[click](javascript:alert)"));
        }
    }
}
