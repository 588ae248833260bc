/*
 * Checks the HTML that PreviewTemplate builds: the export page escapes its title, wraps the body
 * in the content div and has no script, and neither page refers to the network.
 */
using IxviNor;

namespace IxviNor.Tests;

public class PreviewTemplateTests
{
    [Fact]
    public void CreateExport_EscapesTitleAndWrapsBodyWithoutScript()
    {
        string html = PreviewTemplate.CreateExport("a<b", "<p>本文</p>");

        Assert.Contains("<title>a&lt;b</title>", html);
        Assert.Matches("<div id=\"content\">\\s*<p>本文</p>\\s*</div>", html);
        Assert.DoesNotContain("<script", html, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void NeitherPageLoadsAnythingFromTheNetwork()
    {
        string export = PreviewTemplate.CreateExport("t", "<p>x</p>");
        // The base href and the font size, written as a CSS variable in px, should appear in the
        // preview page as given.
        string preview = PreviewTemplate.CreatePreviewPage("file:///C:/docs/", true, 14.5);

        Assert.Contains("<base href=\"file:///C:/docs/\">", preview);
        Assert.Contains("--font-size:14.5px", preview);
        foreach (string html in new[] { export, preview })
        {
            Assert.DoesNotContain("http://", html, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("https://", html, StringComparison.OrdinalIgnoreCase);
            Assert.DoesNotContain("@import", html, StringComparison.OrdinalIgnoreCase);
        }
    }
}
