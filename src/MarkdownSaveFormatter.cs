/*
 * Reformats Markdown text on save by splitting it into lines that keep their own line breaks,
 * applying each enabled option in a fixed order, and joining the lines again. Split marks each
 * line as text, heading, table row or fenced-code line and numbers the blocks they belong to. The
 * options then trim, collapse blank lines, insert blank lines between blocks and fix the end of
 * the text. Lines inside a fenced block are never trimmed or counted as blank, so code keeps its
 * exact spacing.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IxviNor;

/// <summary>
/// 保存時に Markdown へ <see cref="SaveFormatOptions" /> の整形をかける。
/// フェンスで囲んだコードブロックの中の行はそのまま残す。
/// </summary>
public static class MarkdownSaveFormatter
{
    /// <summary>
    /// Up to three spaces of indent, then three or more backticks or tildes. The captured run is
    /// kept for matching the closing fence; "```js" captures "```".
    /// </summary>
    private static readonly Regex FenceRegex = new(@"^ {0,3}(`{3,}|~{3,})");
    /// <summary>
    /// One to six "#" followed by a space, a tab or the line end. So "## A" and "#" are headings,
    /// but "#tag" and seven "#" are not.
    /// </summary>
    private static readonly Regex HeadingRegex = new(@"^ {0,3}#{1,6}(?:[ \t]|$)");
    private static readonly Regex TableRegex = new(@"^ {0,3}\|");

    private enum LineKind
    {
        Text,
        Heading,
        Table,
        Fence,
    }

    /// <summary>1行。<see cref="Block" /> は見出し・表・コードブロックのまとまりの番号(段落は -1)。</summary>
    private sealed record Line(string Text, string Break, LineKind Kind, int Block)
    {
        /// <summary>
        /// Fence lines are never blank, so empty lines inside code survive collapsing and do not
        /// stop blank lines from being inserted.
        /// </summary>
        public bool IsBlank => Kind == LineKind.Text && string.IsNullOrWhiteSpace(Text);
    }

    /// <summary>整形した本文を返す。</summary>
    /// <param name="text">Markdown の本文</param>
    /// <param name="options">かける整形</param>
    /// <param name="newLine">タブの改行コード("\r\n" など)。足す改行と、改行の統一に使う。</param>
    public static string Apply(string text, SaveFormatOptions options, string newLine)
    {
        List<Line> lines = Split(text);
        if (options.TrimTrailingWhitespace)
        {
            // Fence lines, including the opening and closing fences, are left untouched.
            lines = lines.Select(l => l.Kind == LineKind.Fence ? l : l with { Text = l.Text.TrimEnd(' ', '\t') }).ToList();
        }
        if (options.CollapseBlankLines)
        {
            // The lambda reads the list as it was before filtering, so in a run of three blank
            // lines the first is kept and the other two are dropped.
            lines = lines.Where((l, i) => !(l.IsBlank && i > 0 && lines[i - 1].IsBlank)).ToList();
        }
        if (options.SurroundBlocksWithBlankLines)
        {
            List<Line> surrounded = new(lines.Count);
            for (int i = 0; i < lines.Count; i++)
            {
                // Example: a paragraph line (block -1) followed by a heading (block 3) gets a
                // blank line between them. Two rows of one table share a block and do not.
                if (i > 0 && NeedsBlankLineBetween(lines[i - 1], lines[i]))
                {
                    surrounded.Add(new Line(string.Empty, newLine, LineKind.Text, -1));
                }
                surrounded.Add(lines[i]);
            }
            lines = surrounded;
        }
        if (options.EnsureFinalNewline)
        {
            // 最後の改行の後の空の区切りは、コードブロックの中でも文書の行ではない
            while (lines.Count > 0 && lines[^1].Text.Length == 0 && (lines[^1].Kind != LineKind.Fence || lines[^1].Break.Length == 0))
            {
                lines.RemoveAt(lines.Count - 1);
            }
            if (lines.Count > 0 && lines[^1].Break.Length == 0)
            {
                lines[^1] = lines[^1] with { Break = newLine };
            }
        }

        StringBuilder builder = new(text.Length + 16);
        foreach (Line line in lines)
        {
            // An empty break, on a last line with no newline, stays empty, so unifying never adds
            // a final newline.
            builder.Append(line.Text).Append(options.UnifyLineEndings && line.Break.Length > 0 ? newLine : line.Break);
        }
        return builder.ToString();
    }

    private static bool NeedsBlankLineBetween(Line previous, Line next)
    {
        if (previous.IsBlank || next.IsBlank)
        {
            return false;
        }
        // Consecutive headings each get their own block number, so a blank line goes between them
        // too. Two text lines (both -1) never get one.
        return (previous.Block >= 0 || next.Block >= 0) && previous.Block != next.Block;
    }

    /// <summary>行と改行に分け、見出し・表・コードブロックを見分ける。</summary>
    private static List<Line> Split(string text)
    {
        List<Line> lines = new();
        int block = 0;
        string? fence = null;
        LineKind previousKind = LineKind.Text;
        int start = 0;
        while (true)
        {
            int end = text.IndexOfAny(['\r', '\n'], start);
            // "\r\n" counts as one two-character break, and a lone "\r" or "\n" as one character.
            // For example, "a\r\nb" gives "a" with "\r\n", then "b" with an empty break.
            int next = end < 0 ? text.Length : end + (text[end] == '\r' && end + 1 < text.Length && text[end + 1] == '\n' ? 2 : 1);
            string content = end < 0 ? text[start..] : text[start..end];
            string lineBreak = end < 0 ? string.Empty : text[end..next];

            LineKind kind;
            if (fence != null)
            {
                kind = LineKind.Fence;
                Match close = FenceRegex.Match(content);
                // A fence closes only with the same character, at least as long as the opener,
                // with nothing else on the line. After "````", a "`````" line closes it, but "```"
                // and "````js" do not.
                if (close.Success && close.Groups[1].Value[0] == fence[0] && close.Groups[1].Length >= fence.Length
                    && content.Trim().Trim(fence[0]).Length == 0)
                {
                    fence = null;
                }
            }
            else if (FenceRegex.Match(content) is { Success: true } open)
            {
                kind = LineKind.Fence;
                fence = open.Groups[1].Value;
                // Each opening fence starts a new block. Every line up to the close stays in it,
                // because block only grows outside a fence.
                block++;
            }
            else if (HeadingRegex.IsMatch(content))
            {
                kind = LineKind.Heading;
                block++;
            }
            else if (TableRegex.IsMatch(content))
            {
                kind = LineKind.Table;
                // Consecutive table rows share one block; a row that follows any other kind of
                // line starts a new one.
                if (previousKind != LineKind.Table)
                {
                    block++;
                }
            }
            else
            {
                kind = LineKind.Text;
            }
            lines.Add(new Line(content, lineBreak, kind, kind == LineKind.Text ? -1 : block));
            previousKind = kind;

            if (end < 0)
            {
                // Text ending in a line break yields a final empty line with an empty break, which
                // the EnsureFinalNewline trimming removes. Empty text yields a single such line.
                return lines;
            }
            start = next;
        }
    }
}
