/*
 * Checks MarkdownSaveFormatter.Apply one option at a time, using the line ending passed as its
 * last argument, and that fenced code is never reformatted, with an unclosed fence running to the
 * end of the text.
 */
using IxviNor;

namespace IxviNor.Tests;

public class MarkdownSaveFormatterTests
{
    /// <summary>
    /// Starts with every option off, so a test sees the effect of only the options it enables.
    /// </summary>
    private static SaveFormatOptions Only(Action<SaveFormatOptions> enable)
    {
        SaveFormatOptions options = new()
        {
            TrimTrailingWhitespace = false,
            EnsureFinalNewline = false,
            CollapseBlankLines = false,
            SurroundBlocksWithBlankLines = false,
            UnifyLineEndings = false,
        };
        enable(options);
        return options;
    }

    [Fact]
    public void AllOptions_FormatTheDocumentButLeaveFencedCodeAlone()
    {
        string text = "# Title  \nText\t\n\n\n\n```\ncode  \n\n\n  x\n```\n| a |\n|---|\nafter\r\n\n\n";

        // Traced: trailing spaces and tabs go, the run of blank lines becomes one, the heading and
        // the table gain blank lines around them, the extra trailing newlines go and every break
        // becomes CRLF, while the fence body keeps its spaces and blank lines.
        string result = MarkdownSaveFormatter.Apply(text, new SaveFormatOptions(), "\r\n");

        Assert.Equal("# Title\r\n\r\nText\r\n\r\n```\r\ncode  \r\n\r\n\r\n  x\r\n```\r\n\r\n| a |\r\n|---|\r\n\r\nafter\r\n", result);
    }

    [Fact]
    public void NoOptions_LeaveTheTextAsItIs()
    {
        string text = "# Title  \r\ntext\n\n\n| a |";

        Assert.Equal(text, MarkdownSaveFormatter.Apply(text, Only(_ => { }), "\r\n"));
    }

    [Theory]
    [InlineData(nameof(SaveFormatOptions.TrimTrailingWhitespace), "a \t\nb  ", "a\nb")]
    [InlineData(nameof(SaveFormatOptions.CollapseBlankLines), "a\n\n \n\nb\n\n", "a\n\nb\n\n")]
    [InlineData(nameof(SaveFormatOptions.SurroundBlocksWithBlankLines), "a\n## H\n### I\nb", "a\n\n## H\n\n### I\n\nb")]
    [InlineData(nameof(SaveFormatOptions.EnsureFinalNewline), "a\n\n\n", "a\n")]
    [InlineData(nameof(SaveFormatOptions.EnsureFinalNewline), "a", "a\n")]
    [InlineData(nameof(SaveFormatOptions.UnifyLineEndings), "a\r\nb\rc\n", "a\nb\nc\n")]
    public void EachOption_OnItsOwn(string option, string text, string expected)
    {
        // Reflection sets to true the one option that the case names.
        SaveFormatOptions options = Only(o => typeof(SaveFormatOptions).GetProperty(option)!.SetValue(o, true));

        Assert.Equal(expected, MarkdownSaveFormatter.Apply(text, options, "\n"));
    }

    [Fact]
    public void AnUnclosedFence_RunsToTheEnd()
    {
        string text = "```\n# not a heading  \n\n\n";

        Assert.Equal(text, MarkdownSaveFormatter.Apply(text, Only(o =>
        {
            o.TrimTrailingWhitespace = true;
            o.CollapseBlankLines = true;
            o.SurroundBlocksWithBlankLines = true;
        }), "\n"));
    }

    [Fact]
    public void EnsureFinalNewline_AtAnUnclosedFence_AddsNothingOnTheNextSave()
    {
        SaveFormatOptions options = Only(o => o.EnsureFinalNewline = true);

        // The text already ends in a single newline inside the open fence, so nothing is added,
        // either now or on a second pass.
        string once = MarkdownSaveFormatter.Apply("# Note\n\n```\ncode\n", options, "\n");

        Assert.Equal("# Note\n\n```\ncode\n", once);
        Assert.Equal(once, MarkdownSaveFormatter.Apply(once, options, "\n"));
    }
}
