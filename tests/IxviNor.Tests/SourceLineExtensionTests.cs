/*
 * Checks that SourceLineExtension, added to a Markdig pipeline with advanced extensions and emoji,
 * gives each rendered block a data-line attribute.
 */
using IxviNor;
using Markdig;

namespace IxviNor.Tests;

public class SourceLineExtensionTests
{
    [Fact]
    public void EachBlockCarriesItsSourceLine()
    {
        MarkdownPipeline pipeline = new MarkdownPipelineBuilder()
            .UseAdvancedExtensions()
            .UseEmojiAndSmiley(true)
            .Use<SourceLineExtension>()
            .Build();

        string html = Markdown.ToHtml("# Title\n\n本文 :smile:\n\n- a\n- b\n\n| x |\n|---|\n| 1 |\n", pipeline);

        // Numbering is 1-based by source line, and the heading keeps its generated id alongside
        // data-line.
        Assert.Contains("<h1 id=\"title\" data-line=\"1\">", html);
        Assert.Contains("<p data-line=\"3\">本文 😄</p>", html);
        Assert.Contains("<ul data-line=\"5\">", html);
        Assert.Contains("<table data-line=\"8\">", html);
    }
}
