/*
 * Builds a Markdown bullet list of links from the document's headings and inserts it into the
 * editor. Headings come from MainWindow.CollectHeadings and link targets from
 * MainWindow.MakeHeadingSlug. Insert puts the list at the selection and InsertBelowLine puts it
 * under a given heading line; both call Build with the shared MinLevel and MaxLevel and return a
 * message when nothing qualifies. The list uses the document's own line break, taken from its
 * first line.
 */
using System.Text;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace IxviNor;

/// <summary>
/// 目次の挿入ロジック。目次に含める見出しレベルの範囲(最小・最大)はユーザー設定。
/// 挿入位置より下にある見出しだけで目次を作り、含める範囲の最小レベルの見出しが最上位の
/// 項目になるようインデントを付ける。
/// </summary>
public static class TableOfContents
{
    public const int LowestLevel = 1;
    public const int HighestLevel = 6;
    public const int DefaultMinLevel = 2;
    public const int DefaultMaxLevel = 4;

    /// <summary>目次に含める最小レベル。アプリケーションで1つの共有設定。</summary>
    public static int MinLevel { get; set; } = DefaultMinLevel;

    /// <summary>目次に含める最大レベル。</summary>
    public static int MaxLevel { get; set; } = DefaultMaxLevel;

    /// <summary>
    /// レベルを <see cref="LowestLevel"/> 〜 <see cref="HighestLevel"/> に収める。
    /// </summary>
    public static int ClampLevel(int level) => Math.Clamp(level, LowestLevel, HighestLevel);

    /// <summary>
    /// キャレット位置(選択を置き換える)に、選択範囲の終わりの行より下にある
    /// 見出しレベル <see cref="MinLevel"/>〜<see cref="MaxLevel"/> の見出しだけで構成した
    /// 目次を挿入する。失敗時はエラーメッセージを返す(成功時は null)。
    /// </summary>
    public static string? Insert(TextEditor editor)
    {
        TextDocument document = editor.Document;
        string newLine = NewLineString(document);
        int selectionStart = editor.SelectionStart;
        int selectionLength = editor.SelectionLength;
        int selectionEnd = selectionStart + selectionLength;
        // 選択範囲の終わりの行より下の見出しが目次の対象。
        int afterLine = document.GetLineByOffset(selectionEnd).LineNumber;
        string toc = Build(document, MinLevel, MaxLevel, afterLine, newLine);
        if (toc.Length == 0)
        {
            return $"挿入位置より下に、目次にする見出し(見出し {MinLevel} 〜 {MaxLevel})がありません。";
        }
        // 行の途中に挿入するときは前後を改行で区切る。
        string before = selectionStart > document.GetLineByOffset(selectionStart).Offset ? newLine : string.Empty;
        string after = selectionEnd < document.GetLineByOffset(selectionEnd).EndOffset ? newLine : string.Empty;
        string insertion = before + toc + after;
        document.Replace(selectionStart, selectionLength, insertion);
        // Leaves the caret just after the inserted text, including any trailing line break.
        editor.CaretOffset = selectionStart + insertion.Length;
        return null;
    }

    /// <summary>
    /// 指定行(見出しの行)の下に空行を挟んで目次を挿入する。その下に目次にする見出しが
    /// なければエラーメッセージを返す(成功時は null)。
    /// </summary>
    public static string? InsertBelowLine(TextEditor editor, int lineNumber)
    {
        TextDocument document = editor.Document;
        if (lineNumber < 1 || lineNumber > document.LineCount)
        {
            return "見出しの位置が見つかりません。";
        }
        string newLine = NewLineString(document);
        string toc = Build(document, MinLevel, MaxLevel, lineNumber, newLine);
        if (toc.Length == 0)
        {
            return $"この見出しより下に、目次にする見出し(見出し {MinLevel} 〜 {MaxLevel})がありません。";
        }
        DocumentLine heading = document.GetLineByNumber(lineNumber);
        // 直後の行に本文があれば、目次との間を改行で区切る。
        bool hasTextBelow = false;
        if (lineNumber < document.LineCount)
        {
            DocumentLine next = document.GetLineByNumber(lineNumber + 1);
            // A whitespace-only next line does not count as text, so no extra break is added
            // before it.
            hasTextBelow = document.GetText(next.Offset, next.Length).Trim().Length > 0;
        }
        // Drops the last entry's trailing break, for example "- [A](#a)\n" becomes "- [A](#a)",
        // because the break is added back below only when text follows.
        string content = toc.Substring(0, toc.Length - newLine.Length);
        string insertion = newLine + newLine + content + (hasTextBelow ? newLine : string.Empty);
        // The first break ends the heading line and the second makes the blank line, so target is
        // the start of the first list line.
        int target = heading.EndOffset + newLine.Length * 2;
        document.Replace(heading.EndOffset, 0, insertion);
        editor.CaretOffset = target;
        editor.ScrollTo(document.GetLineByOffset(target).LineNumber, 1);
        return null;
    }

    /// <summary>
    /// <paramref name="afterLine"/> より下にある、レベルが <paramref name="minLevel"/> 〜
    /// <paramref name="maxLevel"/> の見出しから目次の行を作る。各行は改行で終わる。
    /// 対象の見出しがなければ空文字列を返す。
    /// </summary>
    public static string Build(TextDocument document, int minLevel, int maxLevel, int afterLine, string newLine)
    {
        StringBuilder sb = new();
        Dictionary<string, int> slugCounts = [];
        // 開いている階層のレベルを積む。
        List<int> stack = [];
        foreach ((int line, int level, string text) in MainWindow.CollectHeadings(document))
        {
            // slug の重複数え上げは目次に含めるかどうかと独立に進める。
            string slug = MainWindow.MakeHeadingSlug(text);
            // rank is how many headings with this slug came before, counted over all headings, so
            // links match even when earlier duplicates lie outside the list.
            slugCounts.TryGetValue(slug, out int rank);
            slugCounts[slug] = rank + 1;
            if (line <= afterLine || level < minLevel)
            {
                continue;
            }
            if (level > maxLevel)
            {
                continue;
            }
            // Levels 2, 3, 3, 2 give indents of 0, 2, 2 and 0 spaces: each same or lower level
            // pops back to its parent.
            while (stack.Count > 0 && stack[^1] >= level)
            {
                stack.RemoveAt(stack.Count - 1);
            }
            sb.Append(' ', stack.Count * 2);
            stack.Add(level);
            // Square brackets in the heading are escaped so they do not end the link text early.
            string escaped = text.Replace("[", "\\[").Replace("]", "\\]");
            // 見出しが記号だけなど slug が空なら、見出しへのリンクではなく項目の行を入れる。
            if (slug.Length == 0)
            {
                sb.Append("- ").Append(escaped);
            }
            else
            {
                // Markdig の自動割り当て(同じ slug の2番目から -1、3番目から -2 …)に合わせる。
                string label = rank == 0 ? slug : $"{slug}-{rank}";
                sb.Append("- [").Append(escaped).Append("](#").Append(label).Append(')');
            }
            sb.Append(newLine);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Only the first line's break is checked; a one-line document always gets "\n".
    /// </summary>
    private static string NewLineString(TextDocument document) =>
        document.LineCount > 1 && document.Lines[0].DelimiterLength == 2 ? "\r\n" : "\n";
}
