/*
 * Recolors each Markdown line in an AvalonEdit view, using regular expressions and the brushes in
 * Palette. Before a line is styled, the whole document is scanned for fenced code blocks; the
 * resulting line ranges are cached until the document or its version changes. Lines inside a fence
 * get only the code color. Outside fences, a heading or horizontal-rule line is styled as a whole
 * and processing stops. Any other line gets quote coloring if it applies, then a fixed sequence of
 * inline patterns that skip matches starting inside inline code spans, and finally the code-span
 * color and list-marker styling. ChangeLinePart actions run in call order, so where ranges overlap
 * the later color wins. Weight and italic style both rebuild the typeface and keep what is already
 * set, so the two combine.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace IxviNor;

/// <summary>編集欄に Markdown の要素ごとの書式を適用します。</summary>
public sealed class MarkdownColorizer : DocumentColorizingTransformer
{
    /// <summary>見出しで始まる行を判定する正規表現です。</summary>
    private static readonly Regex HeadingRegex =
        new(@"^ {0,3}#{1,6}(?:[ \t].*)?$", RegexOptions.Compiled);

    /// <summary>引用で始まる行を判定する正規表現です。</summary>
    private static readonly Regex QuoteRegex = new(@"^ {0,3}>", RegexOptions.Compiled);

    /// <summary>水平線の行を判定する正規表現です。</summary>
    private static readonly Regex RuleRegex =
        new(@"^ {0,3}(?:(?:\*[ \t]*){3,}|(?:-[ \t]*){3,}|(?:_[ \t]*){3,})$", RegexOptions.Compiled);

    /// <summary>リストの行頭の目印を捉える正規表現です。</summary>
    private static readonly Regex ListMarkerRegex = new(@"^\s*([-*+]|\d{1,9}[.)])(?=[ \t])", RegexOptions.Compiled);

    /// <summary>インラインコードを捉える正規表現です。</summary>
    private static readonly Regex InlineCodeRegex = new(@"`[^`\r\n]+`", RegexOptions.Compiled);

    /// <summary>リンクの表示文を捉える正規表現です。</summary>
    private static readonly Regex LinkTextRegex = new(@"!?\[[^\]\r\n]*\]", RegexOptions.Compiled);

    /// <summary>リンクの参照先を捉える正規表現です。</summary>
    private static readonly Regex LinkUrlRegex = new(@"(?<=\])\([^)\r\n]*\)", RegexOptions.Compiled);

    /// <summary>単独で書かれたURLを捉える正規表現です。</summary>
    private static readonly Regex BareUrlRegex = new(@"https?://[^\s)>\]]+", RegexOptions.Compiled);

    /// <summary>太字を捉える正規表現です。</summary>
    private static readonly Regex BoldRegex = new(@"\*\*[^*\r\n]+\*\*|__[^_\r\n]+__", RegexOptions.Compiled);

    /// <summary>星で囲んだ斜体を捉える正規表現です。</summary>
    private static readonly Regex ItalicStarRegex =
        new(@"(?<![*\w])\*[^*\s][^*\r\n]*\*(?!\*)", RegexOptions.Compiled);

    /// <summary>下線で囲んだ斜体を捉える正規表現です。</summary>
    private static readonly Regex ItalicUnderscoreRegex =
        new(@"(?<!\w)_[^_\s][^_\r\n]*_(?!\w)", RegexOptions.Compiled);

    /// <summary>取り消し線を捉える正規表現です。</summary>
    private static readonly Regex StrikeRegex = new(@"~~[^~\r\n]+~~", RegexOptions.Compiled);

    /// <summary>単一引用符で囲んだ文字列を捉える正規表現です。</summary>
    private static readonly Regex SingleQuoteRegex =
        new(@"(?<![\p{L}\p{N}])'[^'\r\n]+'(?![\p{L}\p{N}])", RegexOptions.Compiled);

    /// <summary>二重引用符で囲んだ文字列を捉える正規表現です。</summary>
    private static readonly Regex DoubleQuoteRegex = new(@"""[^""\r\n]+""", RegexOptions.Compiled);

    /// <summary>HTMLのタグを捉える正規表現です。</summary>
    private static readonly Regex HtmlTagRegex = new(@"</?[A-Za-z][^>\r\n]*>", RegexOptions.Compiled);

    /// <summary>1行で終わるHTMLのコメントを捉える正規表現です。</summary>
    private static readonly Regex HtmlCommentRegex = new(@"<!--.*?-->", RegexOptions.Compiled);

    /// <summary>表の区切り文字の縦棒を捉える正規表現です。</summary>
    private static readonly Regex TablePipeRegex = new(@"\|", RegexOptions.Compiled);

    /// <summary>コードのフェンスで始まる行を捉える正規表現です。</summary>
    private static readonly Regex FenceRegex = new(@"^\s{0,3}(```|~~~)", RegexOptions.Compiled);

    /// <summary>コードのフェンスで囲まれた範囲の開始行と終了行の一覧です。</summary>
    private readonly List<(int Start, int End)> _fences = new();

    /// <summary>コードのフェンスの範囲を求めた文書です。</summary>
    private TextDocument? _cachedDocument;

    /// <summary>コードのフェンスの範囲を求めた文書の版です。</summary>
    private ITextSourceVersion? _cachedVersion;

    /// <summary>使用する配色を取得または設定します。</summary>
    public MarkdownPalette Palette { get; set; } = MarkdownPalette.Light;

    /// <summary>書式の着色を行うかどうかを取得または設定します。</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>1行分の文字列に書式を適用します。</summary>
    /// <param name="line">着色の対象の行です。</param>
    protected override void ColorizeLine(DocumentLine line)
    {
        // Disabled coloring and empty lines leave the default text formatting untouched.
        if (!IsEnabled || line.Length == 0)
        {
            return;
        }

        // The base transformer sets CurrentContext for the line being transformed. EnsureFences
        // has to run before IsInFence because it rebuilds _fences.
        TextDocument document = CurrentContext.Document;
        EnsureFences(document);

        // Fence ranges include both the opening and closing fence lines, so they are code-colored
        // as well.
        if (IsInFence(line.LineNumber))
        {
            ApplyForeground(line, 0, line.Length, Palette.Code);
            return;
        }

        string text = document.GetText(line);

        // Allows up to three leading spaces, then one to six '#' characters, then either the end
        // of the line or a space or tab. "## Title" and "#" match; "#Title" and "####### x" do
        // not.
        if (HeadingRegex.IsMatch(text))
        {
            ApplyStyle(line, 0, line.Length, Palette.Heading, FontWeights.Bold, null);
            return;
        }

        // Three or more of the same rule character, with optional spaces or tabs between them,
        // such as "- - -" or "***". This test runs after the heading test.
        if (RuleRegex.IsMatch(text))
        {
            ApplyForeground(line, 0, line.Length, Palette.Rule);
            return;
        }

        // Unlike headings and rules, a quote line falls through, so the inline styles below still
        // apply on top of the quote color.
        if (QuoteRegex.IsMatch(text))
        {
            ApplyForeground(line, 0, line.Length, Palette.Quote);
        }

        // Inline code spans are collected first so that the patterns below skip matches starting
        // inside backticks. Only a match's start position is tested against these ranges.
        var code = CollectRanges(InlineCodeRegex, text);
        ApplyAll(line, text, TablePipeRegex, code, Palette.Table, null, null);
        ApplyAll(line, text, HtmlTagRegex, code, Palette.HtmlTag, null, null);
        ApplyAll(line, text, HtmlCommentRegex, code, Palette.Comment, null, FontStyles.Italic);
        ApplyAll(line, text, BareUrlRegex, code, Palette.LinkUrl, null, null);
        ApplyAll(line, text, StrikeRegex, code, Palette.Strike, null, null);
        ApplyAll(line, text, BoldRegex, code, Palette.Bold, FontWeights.Bold, null);
        // The single-asterisk italic pattern cannot start on a '*' that is next to another '*'.
        // For "**x**", the first '*' is followed by '*' and the second is preceded by '*', so bold
        // text is not also italicized.
        ApplyAll(line, text, ItalicStarRegex, code, null, null, FontStyles.Italic);
        ApplyAll(line, text, ItalicUnderscoreRegex, code, null, null, FontStyles.Italic);
        // The quote may not have a letter or digit on either side. The apostrophe in "don't"
        // therefore does not start a match, while 'word' surrounded by spaces does.
        ApplyAll(line, text, SingleQuoteRegex, code, Palette.String, null, null);
        ApplyAll(line, text, DoubleQuoteRegex, code, Palette.String, null, null);
        // For "[a](b)", this pattern colors "[a]". The next pattern colors "(b)" because its
        // lookbehind requires the '(' to come directly after ']'. A leading '!' for images is
        // included in the text match.
        ApplyAll(line, text, LinkTextRegex, code, Palette.LinkText, null, null);
        ApplyAll(line, text, LinkUrlRegex, code, Palette.LinkUrl, null, null);

        // Code spans are repainted last, so their color overrides any color from patterns that
        // overlapped them. Only the foreground changes, so bold or italic applied earlier remains.
        foreach ((int start, int end) in code)
        {
            ApplyForeground(line, start, end - start, Palette.Code);
        }

        // Only the first marker at the start of the line is styled, and it must be followed by a
        // space or tab. For "  12. item", group 1 is "12." at index 2 with length 3. "-item" has
        // no marker.
        Match list = ListMarkerRegex.Match(text);
        if (list.Success)
        {
            Group marker = list.Groups[1];
            ApplyStyle(line, marker.Index, marker.Length, Palette.ListMarker, FontWeights.Bold, null);
        }
    }

    /// <summary>正規表現に一致した範囲の一覧を作ります。</summary>
    /// <param name="regex">範囲を求める正規表現です。</param>
    /// <param name="text">対象の文字列です。</param>
    /// <returns>一致した範囲の一覧です。</returns>
    private static List<(int Start, int End)> CollectRanges(Regex regex, string text)
    {
        var ranges = new List<(int Start, int End)>();
        foreach (Match match in regex.Matches(text))
        {
            // End is exclusive: a match at index 4 of length 3 is stored as (4, 7).
            ranges.Add((match.Index, match.Index + match.Length));
        }

        return ranges;
    }

    /// <summary>位置が指定の範囲の中にあるかどうかを返します。</summary>
    /// <param name="ranges">範囲の一覧です。</param>
    /// <param name="index">調べる位置です。</param>
    /// <returns>範囲の中にあるとき <c>true</c>、そうでないとき <c>false</c> を返します。</returns>
    private static bool IsInside(List<(int Start, int End)> ranges, int index)
    {
        foreach ((int start, int end) in ranges)
        {
            // The test is half-open, so a match starting exactly at a span's End is not excluded.
            if (index >= start && index < end)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>正規表現に一致したすべての部分に書式を適用します。ただし除外する範囲の中にある部分は除きます。</summary>
    /// <param name="line">着色の対象の行です。</param>
    /// <param name="text">行の文字列です。</param>
    /// <param name="regex">範囲を求める正規表現です。</param>
    /// <param name="excluded">除外する範囲の一覧です。</param>
    /// <param name="foreground">文字の色です。<c>null</c> のときは色を適用しません。</param>
    /// <param name="weight">文字の太さです。<c>null</c> のときは太さを適用しません。</param>
    /// <param name="style">文字のスタイルです。<c>null</c> のときはスタイルを適用しません。</param>
    private void ApplyAll(DocumentLine line, string text, Regex regex, List<(int Start, int End)> excluded,
        Brush? foreground, FontWeight? weight, FontStyle? style)
    {
        foreach (Match match in regex.Matches(text))
        {
            if (IsInside(excluded, match.Index))
            {
                continue;
            }

            ApplyStyle(line, match.Index, match.Length, foreground, weight, style);
        }
    }

    /// <summary>指定の範囲に色だけを変える書式を適用します。</summary>
    /// <param name="line">着色の対象の行です。</param>
    /// <param name="start">行の先頭からの文字数です。</param>
    /// <param name="length">文字数です。</param>
    /// <param name="foreground">文字の色です。</param>
    private void ApplyForeground(DocumentLine line, int start, int length, Brush foreground)
    {
        ApplyStyle(line, start, length, foreground, null, null);
    }

    /// <summary>指定の範囲に書式を適用します。</summary>
    /// <param name="line">着色の対象の行です。</param>
    /// <param name="start">行の先頭からの文字数です。</param>
    /// <param name="length">文字数です。</param>
    /// <param name="foreground">文字の色です。<c>null</c> のときは色を適用しません。</param>
    /// <param name="weight">文字の太さです。<c>null</c> のときは太さを適用しません。</param>
    /// <param name="style">文字のスタイルです。<c>null</c> のときはスタイルを適用しません。</param>
    private void ApplyStyle(DocumentLine line, int start, int length, Brush? foreground,
        FontWeight? weight, FontStyle? style)
    {
        // Zero or negative lengths produce no ChangeLinePart call.
        if (length <= 0)
        {
            return;
        }

        // start is relative to the line, so line.Offset converts it to document offsets.
        ChangeLinePart(line.Offset + start, line.Offset + start + length, element =>
        {
            if (foreground is not null)
            {
                element.TextRunProperties.SetForegroundBrush(foreground);
            }

            // The typeface is rebuilt with the same family and stretch, replacing only the parts
            // that were given. A bold pass followed by an italic pass therefore yields bold
            // italic.
            if (weight is not null || style is not null)
            {
                Typeface typeface = element.TextRunProperties.Typeface;
                element.TextRunProperties.SetTypeface(
                    new Typeface(
                        typeface.FontFamily,
                        style ?? typeface.Style,
                        weight ?? typeface.Weight,
                        typeface.Stretch));
            }
        });
    }

    /// <summary>コードのフェンスに囲まれた範囲の行番号を集めます。文書が変わったときだけ付け直します。</summary>
    /// <param name="document">対象の文書です。</param>
    private void EnsureFences(TextDocument document)
    {
        // The cache is reused only for the same document instance and the same version object.
        // When Version is null, the document is rescanned on every call.
        ITextSourceVersion? version = document.Version;
        if (ReferenceEquals(_cachedDocument, document) && version is not null && ReferenceEquals(_cachedVersion, version))
        {
            return;
        }

        _fences.Clear();
        int openLine = -1;
        string fence = string.Empty;
        foreach (DocumentLine line in document.Lines)
        {
            Match match = FenceRegex.Match(document.GetText(line));
            if (!match.Success)
            {
                continue;
            }

            string current = match.Groups[1].Value;
            if (openLine < 0)
            {
                openLine = line.LineNumber;
                fence = current;
            }
            else if (current == fence)
            {
                _fences.Add((openLine, line.LineNumber));
                openLine = -1;
            }
        }

        // A fence that is never closed extends to the last line of the document.
        if (openLine >= 0)
        {
            _fences.Add((openLine, document.LineCount));
        }

        // The cache is recorded only after a complete scan.
        _cachedDocument = document;
        _cachedVersion = version;
    }

    /// <summary>指定の行がコードのフェンスの中にあるかどうかを返します。</summary>
    /// <param name="lineNumber">行番号です。</param>
    /// <returns>中にあるとき <c>true</c>、そうでないとき <c>false</c> を返します。</returns>
    private bool IsInFence(int lineNumber)
    {
        foreach ((int start, int end) in _fences)
        {
            // Both bounds are inclusive, matching the ranges built in EnsureFences.
            if (lineNumber >= start && lineNumber <= end)
            {
                return true;
            }
        }

        return false;
    }
}
