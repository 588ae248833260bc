using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;

namespace IxviNor;

/// <summary>
/// Word-processor style authoring commands for the Markdown source editor.
/// They work on the raw Markdown text and leave everything they do not need
/// to touch alone, so the saved file stays plain Markdown.
/// </summary>
public static class MarkdownEditing
{
    // ATX heading prefix: up to three spaces, a run of hashes, then the text.
    private static readonly Regex HeadingRegex = new(@"^ {0,3}(#{1,6})(?:[ \t]+|$)");

    // Block line prefixes; the list ones keep their indentation in a group.
    private static readonly Regex QuoteRegex = new(@"^>[ ]?");
    private static readonly Regex CheckRegex = new(@"^(?<indent>[ \t]*)[-*+][ \t]+\[[ xX]\][ \t]+");
    private static readonly Regex BulletRegex = new(@"^(?<indent>[ \t]*)[-*+][ \t]+");
    private static readonly Regex NumberRegex = new(@"^(?<indent>[ \t]*)\d{1,9}[.)][ \t]+");

    // Full list marker at the start of a line, used for continuation. The
    // checkbox is a separate group, so continuation can add a fresh, empty
    // checkbox back.
    private static readonly Regex ListLineRegex = new(@"^(?<indent>[ \t]*)(?<marker>[-*+]|(?<number>\d{1,9})(?<delimiter>[.)]))(?<space>[ \t]+)(?<check>\[[ xX]\][ \t]*)?");

    // Block quote prefix: indent plus one or more ">" markers, for continuation.
    private static readonly Regex QuoteLineRegex = new(@"^(?<indent>[ \t]*)(?<quote>(?:>[ ]?)+)");

    // Opening or closing fence of a fenced code block.
    private static readonly Regex FenceLineRegex = new(@"^ {0,3}(?:`{3,}|~{3,})");
    private static readonly Regex TableSeparatorRegex = new(@"^\s*\|?\s*:?-+:?\s*(\|\s*:?-+:?\s*)*\|?\s*$");

    private enum BlockKind { None, Quote, Bullet, Numbered, Check }

    // Pasted images live next to the Markdown file they belong to, in one
    // folder, instead of cluttering the document folder itself.
    private const string ImageFolderName = "images";

    /// <summary>
    /// Each command returns a message to show the user, or null when it went through.
    /// </summary>
    public static string? ToggleBold(TextEditor editor) => ToggleInline(editor, "**");

    public static string? ToggleItalic(TextEditor editor) => ToggleInline(editor, "*");

    public static string? ToggleStrikethrough(TextEditor editor) => ToggleInline(editor, "~~");

    public static string? ToggleInlineCode(TextEditor editor) => ToggleInline(editor, "`");

    /// <summary>
    /// Wraps or unwraps the selection in a Markdown marker (**, *, ~~, `).
    /// With no selection, inserts an empty pair and puts the caret between
    /// the markers so the next typed letters land inside them.
    /// </summary>
    /// <remarks>
    /// Toggled per line rather than over the whole selection at once:
    /// "**a** **b**" is two separate bold runs, but seen as one selection it
    /// is indistinguishable from real bold text that happens to contain an
    /// asterisk.
    /// </remarks>
    private static string? ToggleInline(TextEditor editor, string marker)
    {
        var document = editor.Document;
        var selStart = editor.SelectionStart;
        var selEnd = selStart + editor.SelectionLength;

        if (selStart == selEnd)
        {
            var caret = editor.CaretOffset;
            document.BeginUpdate();
            try
            {
                // Both IsTextAt checks are bounds-checked, so a caret at the very start or end of
                // the document just inserts a new pair.
                if (IsTextAt(document, caret - marker.Length, marker) && IsTextAt(document, caret, marker))
                {
                    // The marker after the caret is removed first, so the offset of the one before
                    // it does not move.
                    document.Remove(caret, marker.Length);
                    document.Remove(caret - marker.Length, marker.Length);
                    caret -= marker.Length;
                }
                else
                {
                    document.Insert(caret, marker + marker);
                    caret += marker.Length;
                }
            }
            finally
            {
                document.EndUpdate();
            }

            editor.CaretOffset = caret;
            return null;
        }

        // A selection taken from anywhere inside a "**bold**" run rarely
        // starts and ends exactly on the markdown markers, so a selection
        // that merely sits inside a formatted run counts as formatted as
        // well - otherwise every click and re-selection would nest one more
        // pair of markers instead of removing the existing one.
        var ranges = new List<(int Start, int End)>();
        // A selection ending at the start of a line reaches that line too, but whitespace trimming
        // leaves it an empty range and it is skipped.
        var firstLine = document.GetLineByOffset(selStart).LineNumber;
        var lastLine = document.GetLineByOffset(selEnd).LineNumber;
        for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
        {
            var line = document.GetLineByNumber(lineNumber);
            var start = Math.Max(selStart, line.Offset);
            var end = Math.Min(selEnd, line.EndOffset);
            // Leading and trailing whitespace stays outside the markers, because a Markdown marker
            // next to a space does not open or close emphasis.
            while (start < end && char.IsWhiteSpace(document.GetCharAt(start)))
            {
                start++;
            }

            while (end > start && char.IsWhiteSpace(document.GetCharAt(end - 1)))
            {
                end--;
            }

            if (start < end)
            {
                ranges.Add((start, end));
            }
        }

        // A selection of only whitespace changes nothing.
        if (ranges.Count == 0)
        {
            return null;
        }

        // Lines are unwrapped only when every one of them is wrapped. A mix gets wrapped
        // throughout, which adds a further pair to the lines that were already wrapped.
        var allWrapped = ranges.All(s => IsWrapped(document, s.Start, s.End, marker));

        var delta = 0;
        var newStart = -1;
        var newEnd = -1;
        document.BeginUpdate();
        try
        {
            foreach (var (start, end) in ranges)
            {
                // Earlier edits shift later offsets, so each range is moved by the running total
                // of inserted and removed characters.
                var s = start + delta;
                var e = end + delta;
                int addedStart;
                int addedEnd;
                int changed;
                if (allWrapped)
                {
                    if (IsWrappedOutside(document, s, e, marker))
                    {
                        // The end marker goes first, so the start offset is still valid for the
                        // second removal.
                        document.Remove(e, marker.Length);
                        document.Remove(s - marker.Length, marker.Length);
                        addedStart = s - marker.Length;
                        addedEnd = e - marker.Length;
                    }
                    else
                    {
                        document.Remove(e - marker.Length, marker.Length);
                        document.Remove(s, marker.Length);
                        addedStart = s;
                        // Example: "**ab**" at 0..6 loses two markers of length 2, leaving "ab" at
                        // 0..2.
                        addedEnd = e - (marker.Length * 2);
                    }

                    changed = -(marker.Length * 2);
                }
                else
                {
                    // The end is inserted first for the same reason, so the start stays put.
                    document.Insert(e, marker);
                    document.Insert(s, marker);
                    addedStart = s + marker.Length;
                    addedEnd = e + marker.Length;
                    changed = marker.Length * 2;
                }

                // The new selection runs from the start of the first range to the end of the last
                // one.
                newStart = newStart < 0 ? addedStart : newStart;
                newEnd = addedEnd;
                delta += changed;
            }
        }
        finally
        {
            document.EndUpdate();
        }

        // Keep the range that was just toggled selected, so the same
        // command can be applied to it again.
        editor.Select(newStart, newEnd - newStart);
        return null;
    }

    /// <summary>
    /// A run counts as already formatted when the markers sit just outside
    /// it or just inside it.
    /// </summary>
    private static bool IsWrapped(TextDocument document, int start, int end, string marker)
    {
        return IsWrappedOutside(document, start, end, marker)
            || IsWrappedInside(document, start, end, marker);
    }

    /// <summary>
    /// Checks for style stars outside the run: italic counts one or three
    /// stars on both sides, bold two or more. Other markers must sit right
    /// before and after the run.
    /// </summary>
    private static bool IsWrappedOutside(TextDocument document, int start, int end, string marker)
    {
        // This branch covers both "*" and "**", because both are made of stars.
        if (marker[0] == '*')
        {
            var before = 0;
            while (start - 1 - before >= 0 && document.GetCharAt(start - 1 - before) == '*')
            {
                before++;
            }

            var after = 0;
            while (end + after < document.TextLength && document.GetCharAt(end + after) == '*')
            {
                after++;
            }

            // Only stars present on both sides count. Example: "***x***" gives 3, which counts as
            // italic and as bold. "**x**" gives 2, which is bold but not italic, so italic wraps
            // it to "***x***".
            var styleStars = Math.Min(before, after);
            return marker == "*" ? styleStars is 1 or 3 : styleStars >= 2;
        }

        return IsTextAt(document, start - marker.Length, marker)
            && IsTextAt(document, end, marker);
    }

    /// <summary>
    /// Checks whether the selection itself spells out a wrapped run. The
    /// italic case rejects a selection that spells bold, so bold is not
    /// taken for italic.
    /// </summary>
    private static bool IsWrappedInside(
        TextDocument document, int start, int end, string marker)
    {
        var text = document.GetText(start, end - start);
        if (marker == "*")
        {
            var bold = text.StartsWith("**", StringComparison.Ordinal)
                && text.EndsWith("**", StringComparison.Ordinal);
            // Length 2 or more keeps a single "*" from counting as both the opening and the
            // closing star.
            return text.Length >= 2
                && text[0] == '*'
                && text[^1] == '*'
                && !bold;
        }

        return text.Length >= marker.Length * 2
            && text.StartsWith(marker, StringComparison.Ordinal)
            && text.EndsWith(marker, StringComparison.Ordinal);
    }

    private static bool IsTextAt(TextDocument document, int offset, string text)
    {
        // Offsets can be negative or run past the end when checking around the caret; those simply
        // do not match.
        if (offset < 0 || offset + text.Length > document.TextLength)
        {
            return false;
        }

        return document.GetText(offset, text.Length) == text;
    }

    /// <summary>
    /// Inserts a link: with a selection the selection becomes the link text and
    /// an URL is filled in (taken from the clipboard when it holds one). The
    /// selection may not span lines.
    /// </summary>
    public static string? InsertLink(TextEditor editor)
    {
        var document = editor.Document;
        var selStart = editor.SelectionStart;
        var selLength = editor.SelectionLength;
        var selected = editor.SelectedText;
        // A link cannot span a line break, so a multi-line selection is refused with a message.
        if (selected.Contains('\n') || selected.Contains('\r'))
        {
            return "リンクにできるのは、1行の中の文字だけです";
        }

        var clipboardUrl = GetClipboardUrl();

        if (selLength > 0 && LooksLikeUrl(selected))
        {
            // A selected URL becomes the link target; the caret goes to the
            // still empty link text.
            document.Replace(selStart, selLength, "[](" + selected + ")");
            // The caret goes between the empty brackets.
            editor.CaretOffset = selStart + 1;
            return null;
        }

        // "url" is a placeholder that gets selected when there is link text, so typing replaces
        // it.
        var url = clipboardUrl.Length > 0 ? clipboardUrl : "url";
        if (selLength > 0)
        {
            document.Replace(selStart, selLength, "[" + selected + "](" + url + ")");
            // The URL starts after "[", the text and "](". Example: "abc" at offset 10 puts the
            // URL at 16.
            editor.Select(selStart + selected.Length + 3, url.Length);
        }
        else
        {
            document.Insert(selStart, "[](" + url + ")");
            editor.CaretOffset = selStart + 1;
        }

        return null;
    }

    /// <summary>
    /// The clipboard's text as an URL, or the empty string when the clipboard
    /// holds something else - a half-copied message must not turn into a
    /// link.
    /// </summary>
    private static string GetClipboardUrl()
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText().Trim();
                if (LooksLikeUrl(text))
                {
                    return text;
                }
            }
        }
        catch (ExternalException)
        {
            // Another program holds the clipboard; paste without an URL.
        }

        return string.Empty;
    }

    private static bool LooksLikeUrl(string text)
    {
        // Any whitespace rules the text out, so a sentence that starts with a URL is not taken as
        // one.
        if (text.Length == 0 || text.Any(char.IsWhiteSpace))
        {
            return false;
        }

        return text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || text.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sets the heading level of the selected lines; level 0 turns the
    /// heading back into a plain paragraph.
    /// </summary>
    public static string? SetHeading(TextEditor editor, int level)
    {
        var document = editor.Document;
        GetSelectedLineNumbers(editor, out var firstLine, out var lastLine);
        var lineNumbers = new List<int>();
        for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
        {
            // A lone line counts even when blank. In a multi-line selection, blank lines are
            // skipped.
            if (firstLine == lastLine || !IsBlank(GetLineText(document, lineNumber)))
            {
                lineNumbers.Add(lineNumber);
            }
        }

        // Clicking the same heading level again turns it back into a plain
        // paragraph.
        var clear = level > 0 && lineNumbers.Count > 0
            && lineNumbers.All(n => GetHeadingLevel(GetLineText(document, n)) == level);

        document.BeginUpdate();
        try
        {
            foreach (var lineNumber in lineNumbers)
            {
                var line = document.GetLineByNumber(lineNumber);
                var text = document.GetText(line.Offset, line.Length);
                // HeadingRegex is anchored at the start, so this removes only the existing hashes,
                // the up to three leading spaces and the gap after the hashes.
                var content = HeadingRegex.Replace(text, string.Empty);
                // Level is expected in 0 to 6. More than six hashes is not matched by
                // HeadingRegex, so such a line would read as level 0.
                var replacement = level == 0 || clear ? content : new string('#', level) + " " + content;
                // Unchanged lines are not replaced, so they get no edit at all.
                if (replacement != text)
                {
                    document.Replace(line.Offset, line.Length, replacement);
                }
            }
        }
        finally
        {
            document.EndUpdate();
        }

        if (editor.SelectionLength == 0)
        {
            // Without a selection the caret goes to the end of the line.
            editor.CaretOffset = document.GetLineByNumber(lastLine).EndOffset;
        }

        return null;
    }

    public static string? ClearHeading(TextEditor editor) => SetHeading(editor, 0);

    private static int GetHeadingLevel(string text)
    {
        var match = HeadingRegex.Match(text);
        return match.Success ? match.Groups[1].Length : 0;
    }

    public static string? ToggleQuote(TextEditor editor) => ToggleBlock(editor, BlockKind.Quote);

    public static string? ToggleBulletList(TextEditor editor) => ToggleBlock(editor, BlockKind.Bullet);

    public static string? ToggleNumberedList(TextEditor editor) => ToggleBlock(editor, BlockKind.Numbered);

    public static string? ToggleChecklist(TextEditor editor) => ToggleBlock(editor, BlockKind.Check);

    private static string? ToggleBlock(TextEditor editor, BlockKind kind)
    {
        var document = editor.Document;
        GetSelectedLineNumbers(editor, out var firstLine, out var lastLine);

        // Blank lines inside a multi-line selection are left alone; a bare
        // cursor still counts as the line it sits on.
        var lineNumbers = new List<int>();
        for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
        {
            if (firstLine == lastLine || !IsBlank(GetLineText(document, lineNumber)))
            {
                lineNumbers.Add(lineNumber);
            }
        }

        // The block is removed only when every counted line already has this kind. Otherwise every
        // line is converted to it.
        var allMatch = lineNumbers.Count > 0
            && lineNumbers.All(n => GetBlockKind(GetLineText(document, n)) == kind);

        document.BeginUpdate();
        try
        {
            // Numbering starts at 1 for each selection, and skipped blank lines do not use up a
            // number.
            var number = 1;
            foreach (var lineNumber in lineNumbers)
            {
                var line = document.GetLineByNumber(lineNumber);
                var text = document.GetText(line.Offset, line.Length);
                // For list kinds, any list marker is stripped, so a bullet turns into a number or
                // a checkbox instead of gaining a second marker.
                var content = StripMarker(text, kind);
                string replacement;
                if (allMatch)
                {
                    replacement = content;
                }
                else if (kind == BlockKind.Quote)
                {
                    // The quote marker goes in front of the indentation, not after it.
                    replacement = "> " + content;
                }
                else
                {
                    var marker = kind switch
                    {
                        BlockKind.Numbered => $"{number++}. ",
                        BlockKind.Check => "- [ ] ",
                        _ => "- ",
                    };

                    // The marker goes after the indentation, so a nested item
                    // stays nested.
                    var indent = GetIndentLength(content);
                    replacement = content.Substring(0, indent) + marker + content.Substring(indent);
                }

                if (replacement != text)
                {
                    document.Replace(line.Offset, line.Length, replacement);
                }
            }
        }
        finally
        {
            document.EndUpdate();
        }

        return null;
    }

    private static BlockKind GetBlockKind(string text)
    {
        // The checkbox has to be looked at before a bare bullet, or an
        // unchecked box is mistaken for one.
        if (CheckRegex.IsMatch(text)) return BlockKind.Check;
        // A line can match only one of the number and bullet patterns, so their order does not
        // matter. Quote comes last because the list patterns only allow whitespace before the
        // marker.
        if (NumberRegex.IsMatch(text)) return BlockKind.Numbered;
        if (BulletRegex.IsMatch(text)) return BlockKind.Bullet;
        if (QuoteRegex.IsMatch(text)) return BlockKind.Quote;
        return BlockKind.None;
    }

    /// <summary>
    /// Removes the line's own block marker, whatever kind it is, so that
    /// switching from one list style to another replaces it instead of
    /// stacking a second marker on top.
    /// </summary>
    private static string StripMarker(string text, BlockKind kind)
    {
        if (kind == BlockKind.Quote)
        {
            return QuoteRegex.Replace(text, string.Empty);
        }

        // Check has to come before Bullet here too, or the checkbox would survive as text after
        // the bullet is removed.
        foreach (var pattern in new[] { CheckRegex, NumberRegex, BulletRegex })
        {
            var match = pattern.Match(text);
            if (match.Success)
            {
                // Keep the indentation, so a nested item stays nested.
                return match.Groups["indent"].Value + text.Substring(match.Length);
            }
        }

        return text;
    }

    /// <summary>
    /// Wraps the current line or selection in a fenced code block.
    /// </summary>
    public static string? InsertCodeBlock(TextEditor editor)
    {
        var document = editor.Document;
        GetSelectedLineNumbers(editor, out var firstLine, out var lastLine);
        // The new code block uses the document's existing line ending.
        var newline = TextUtilities.GetNewLineFromDocument(document, firstLine);
        var firstDocLine = document.GetLineByNumber(firstLine);
        var lastDocLine = document.GetLineByNumber(lastLine);

        document.BeginUpdate();
        try
        {
            if (editor.SelectionLength > 0)
            {
                // The closing fence is inserted first, so the offset of the first line is still
                // correct for the opening fence.
                document.Insert(lastDocLine.EndOffset, newline + "```");
                document.Insert(firstDocLine.Offset, "```" + newline);
                editor.CaretOffset = lastDocLine.EndOffset;
            }
            else if (IsBlank(document.GetText(firstDocLine.Offset, firstDocLine.Length)))
            {
                document.Replace(
                    firstDocLine.Offset,
                    firstDocLine.Length,
                    "```" + newline + newline + "```");
                // The caret goes after "```" and one line ending, at the start of the empty middle
                // line. Example: CRLF at offset 0 gives 5.
                editor.CaretOffset = firstDocLine.Offset + 3 + newline.Length;
            }
            else
            {
                var block = newline + "```" + newline + newline + "```";
                document.Insert(firstDocLine.EndOffset, block);
                // The caret goes past the line ending, "```" and another line ending, onto the
                // empty line inside the new block.
                editor.CaretOffset = firstDocLine.EndOffset + 3 + (newline.Length * 2);
            }
        }
        finally
        {
            document.EndUpdate();
        }

        return null;
    }

    /// <summary>
    /// Toggles checkboxes on the selected lines: a line with an empty box gets
    /// it filled in, a filled box becomes empty again, and a plain list item
    /// gains one. These are GitHub's checklist conventions.
    /// </summary>
    public static string? ToggleCheckbox(TextEditor editor)
    {
        var document = editor.Document;
        GetSelectedLineNumbers(editor, out var firstLine, out var lastLine);
        var anyToggled = false;

        document.BeginUpdate();
        try
        {
            for (var lineNumber = firstLine; lineNumber <= lastLine; lineNumber++)
            {
                var line = document.GetLineByNumber(lineNumber);
                var text = document.GetText(line.Offset, line.Length);
                var checkbox = CheckRegex.Match(text);
                if (checkbox.Success)
                {
                    // The first "[" after the indentation is the box, because CheckRegex allows
                    // only a marker and spaces before it.
                    var bracket = text.IndexOf('[', checkbox.Groups["indent"].Length);
                    var mark = text[bracket + 1];
                    document.Replace(
                        line.Offset + bracket + 1,
                        1,
                        mark == ' ' ? "x" : " ");
                    anyToggled = true;
                }
                else
                {
                    var bullet = BulletRegex.Match(text);
                    if (bullet.Success)
                    {
                        // Only bullet items gain a box; numbered items are left alone. The box
                        // goes after the bullet's own spacing.
                        document.Insert(line.Offset + bullet.Length, "[ ] ");
                        anyToggled = true;
                    }
                }
            }
        }
        finally
        {
            document.EndUpdate();
        }

        // The message appears only when no selected line could be changed.
        return anyToggled ? null : "チェックボックスにできる行(「- 」で始まる行)ではありません";
    }

    /// <summary>
    /// Aligns the pipes of the Markdown table around the cursor, keeping the
    /// per-column alignment markers ("---", ":---", "---:", ":---:").
    /// </summary>
    /// <remarks>
    /// Widths are computed with half-width text counted as one column and
    /// full-width text as two. A monospace view then lines up exactly, and a
    /// proportional view lines up for the ASCII columns that usually dominate
    /// a table - close enough for a formatter, without measuring glyphs.
    /// </remarks>
    public static string? FormatTable(TextEditor editor)
    {
        var document = editor.Document;
        var caretLine = document.GetLineByOffset(editor.CaretOffset).LineNumber;
        if (!IsTableLine(GetLineText(document, caretLine)))
        {
            return "カーソルが Markdown の表の中にありません";
        }

        var blockFirst = caretLine;
        while (blockFirst > 1 && IsTableLine(GetLineText(document, blockFirst - 1)))
        {
            blockFirst--;
        }

        var blockLast = caretLine;
        while (blockLast < document.LineCount
            && IsTableLine(GetLineText(document, blockLast + 1)))
        {
            blockLast++;
        }

        // The header row is the line just above the separator row.
        var headerLine = -1;
        // The first line followed by a separator row becomes the header. Table lines above it are
        // left out of the formatting.
        for (var lineNumber = blockFirst; lineNumber < blockLast; lineNumber++)
        {
            if (TableSeparatorRegex.IsMatch(GetLineText(document, lineNumber + 1)))
            {
                headerLine = lineNumber;
                break;
            }
        }

        // A caret above the header row is not treated as inside the table.
        if (headerLine < 0 || caretLine < headerLine)
        {
            return "カーソルが Markdown の表の中にありません";
        }

        var rows = new List<List<string>>();
        for (var lineNumber = headerLine; lineNumber <= blockLast; lineNumber++)
        {
            rows.Add(SplitTableRow(GetLineText(document, lineNumber)));
        }

        // Short rows are padded with empty cells, so every row ends up with the same number of
        // columns.
        var columnCount = rows.Max(r => r.Count);
        foreach (var row in rows)
        {
            while (row.Count < columnCount)
            {
                row.Add(string.Empty);
            }
        }

        var alignments = new char[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // rows[1] always exists, since the header was found above a separator row inside the
            // block.
            var marker = rows[1][column].Trim();
            var left = marker.StartsWith(":", StringComparison.Ordinal);
            var right = marker.EndsWith(":", StringComparison.Ordinal);
            alignments[column] = left && right ? 'C' : right ? 'R' : left ? 'L' : 'N';
        }

        var widths = new int[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // A minimum width of 3 leaves room for ":-:" and keeps the dash counts in
            // BuildSeparatorCell at zero or more.
            widths[column] = 3;
            for (var row = 0; row < rows.Count; row++)
            {
                if (row == 1)
                {
                    continue; // the separator row reflows rather than sizing
                }

                widths[column] = Math.Max(widths[column], GetDisplayWidth(rows[row][column]));
            }
        }

        var newline = TextUtilities.GetNewLineFromDocument(document, headerLine);
        var formatted = new StringBuilder();
        for (var row = 0; row < rows.Count; row++)
        {
            if (row > 0)
            {
                formatted.Append(newline);
            }

            formatted.Append('|');
            for (var column = 0; column < columnCount; column++)
            {
                var cell = row == 1
                    ? BuildSeparatorCell(alignments[column], widths[column])
                    : PadCell(rows[row][column], widths[column], alignments[column]);
                formatted.Append(' ').Append(cell).Append(" |");
            }
        }

        var firstDocLine = document.GetLineByNumber(headerLine);
        // The replaced range runs from the header to the end of the last row and excludes the
        // final line ending.
        var replaceLength = document.GetLineByNumber(blockLast).EndOffset - firstDocLine.Offset;
        var result = formatted.ToString();
        // An already formatted table is not replaced, so it gets no edit.
        if (document.GetText(firstDocLine.Offset, replaceLength) != result)
        {
            document.Replace(firstDocLine.Offset, replaceLength, result);
        }

        return null;
    }

    private static bool IsTableLine(string text) =>
        text.Contains('|') && !IsBlank(text);

    /// <summary>
    /// Splits a table row into its cells, honouring the outer pipes and the
    /// "\|" escape. Empty cells are allowed; pipes inside a code span are
    /// treated as cell separators.
    /// </summary>
    private static List<string> SplitTableRow(string line)
    {
        var text = line.Trim();
        if (text.StartsWith("|", StringComparison.Ordinal))
        {
            text = text.Substring(1);
        }

        // A trailing "\|" is an escaped pipe and stays part of the last cell.
        if (text.EndsWith("|", StringComparison.Ordinal) && !text.EndsWith("\\|", StringComparison.Ordinal))
        {
            text = text.Substring(0, text.Length - 1);
        }

        var cells = new List<string>();
        var current = new StringBuilder();
        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '\\' && index + 1 < text.Length && text[index + 1] == '|')
            {
                // The escape is kept as written, so the rewritten row still escapes the pipe.
                current.Append("\\|");
                index++;
            }
            else if (character == '|')
            {
                cells.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(character);
            }
        }

        cells.Add(current.ToString().Trim());
        return cells;
    }

    /// <summary>
    /// width is at least 3. Example: width 5 with 'C' gives ":---:".
    /// </summary>
    private static string BuildSeparatorCell(char alignment, int width) => alignment switch
    {
        'L' => ":" + new string('-', width - 1),
        'R' => new string('-', width - 1) + ":",
        'C' => ":" + new string('-', width - 2) + ":",
        _ => new string('-', width),
    };

    private static string PadCell(string text, int width, char alignment)
    {
        var padding = Math.Max(0, width - GetDisplayWidth(text));
        if (alignment == 'R')
        {
            return new string(' ', padding) + text;
        }

        if (alignment == 'C')
        {
            // With odd padding, the extra space goes to the right. Example: padding 3 gives 1
            // space on the left and 2 on the right.
            var left = padding / 2;
            return new string(' ', left) + text + new string(' ', padding - left);
        }

        return text + new string(' ', padding);
    }

    /// <summary>
    /// Display width used to line table pipes up: 1 per half-width character,
    /// 2 per full-width one. Combining marks and zero-width characters are
    /// free, which keeps an accent or a ZWJ emoji sequence from overshooting.
    /// </summary>
    private static int GetDisplayWidth(string text)
    {
        var width = 0;
        // Runes keep a surrogate pair as one character, so the ranges above the basic plane apply.
        // Example: "ab表" counts 1 + 1 + 2 = 4.
        foreach (var rune in text.EnumerateRunes())
        {
            var value = rune.Value;
            if (value is >= 0x0300 and <= 0x036F
                || value is >= 0x200B and <= 0x200F
                || value == 0xFE0F)
            {
                continue;
            }

            var wide = (value >= 0x1100 && value <= 0x115F)
                || (value >= 0x2E80 && value <= 0xA4CF)
                || (value >= 0xAC00 && value <= 0xD7A3)
                || (value >= 0xF900 && value <= 0xFAFF)
                || (value >= 0xFE30 && value <= 0xFE6F)
                || (value >= 0xFF00 && value <= 0xFF60)
                || (value >= 0xFFE0 && value <= 0xFFE6)
                || (value >= 0x1F300 && value <= 0x1F64F)
                || (value >= 0x1F900 && value <= 0x1F9FF)
                || (value >= 0x20000 && value <= 0x3FFFD);
            width += wide ? 2 : 1;
        }

        return width;
    }

    /// <summary>
    /// Continues a list, block quote, or checklist one step when Enter is
    /// pressed at the end of such a line: <c>- </c>, <c>1. </c> (incremented),
    /// <c>&gt; </c>, and <c>- [ ] </c> all carry over their indentation. Pressing
    /// Enter on an item that has nothing left after its marker empties the
    /// marker and leaves a plain empty line, so the list can be ended with
    /// another Enter - the usual editor behaviour.
    /// </summary>
    /// <remarks>
    /// A fenced code block swallows the rest of the text, so lines inside one
    /// are ignored.
    /// </remarks>
    public static bool TryContinueList(TextEditor editor)
    {
        // With a selection, Enter keeps its usual behaviour.
        if (editor.SelectionLength > 0)
        {
            return false;
        }

        var document = editor.Document;
        var caret = editor.CaretOffset;
        var line = document.GetLineByOffset(caret);
        var lineText = document.GetText(line.Offset, line.Length);
        var column = caret - line.Offset;

        if (IsInsideFence(document, line.LineNumber))
        {
            return false;
        }

        var newline = TextUtilities.GetNewLineFromDocument(document, line.LineNumber);

        var listMatch = ListLineRegex.Match(lineText);
        // A caret inside the marker itself gets an ordinary Enter.
        if (listMatch.Success && column >= listMatch.Length)
        {
            var content = lineText.Substring(listMatch.Length);
            var caretAtEnd = column == lineText.Length;

            // An empty item is ended only with the caret at its end; elsewhere it is continued.
            if (content.Trim().Length == 0 && caretAtEnd)
            {
                // An empty item: drop the marker, leaving a plain empty line.
                document.Replace(line.Offset, line.Length, string.Empty);
                editor.CaretOffset = line.Offset;
                return true;
            }

            var marker = listMatch.Groups["marker"].Value;
            if (listMatch.Groups["number"].Success)
            {
                // At most nine digits, so adding one cannot overflow an int. Example: "9)"
                // continues as "10)".
                marker = (int.Parse(
                        listMatch.Groups["number"].Value,
                        CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture)
                    + listMatch.Groups["delimiter"].Value;
            }

            // The next item always gets an empty box, even when the current one is ticked.
            var checkbox = listMatch.Groups["check"].Success ? "[ ] " : string.Empty;
            var continuation = listMatch.Groups["indent"].Value
                + marker + listMatch.Groups["space"].Value + checkbox;
            document.Insert(caret, newline + continuation);
            editor.CaretOffset = caret + newline.Length + continuation.Length;
            return true;
        }

        var quoteMatch = QuoteLineRegex.Match(lineText);
        if (quoteMatch.Success && column >= quoteMatch.Length)
        {
            if (lineText.Substring(quoteMatch.Length).Trim().Length == 0 && column == lineText.Length)
            {
                document.Replace(line.Offset, line.Length, string.Empty);
                editor.CaretOffset = line.Offset;
                return true;
            }

            var continuation = quoteMatch.Groups["indent"].Value
                + quoteMatch.Groups["quote"].Value;
            // A bare ">" is continued as "> ".
            if (!continuation.EndsWith(" ", StringComparison.Ordinal))
            {
                continuation += " ";
            }

            document.Insert(caret, newline + continuation);
            editor.CaretOffset = caret + newline.Length + continuation.Length;
            return true;
        }

        return false;
    }

    private static bool IsInsideFence(TextDocument document, int lineNumber)
    {
        var inside = false;
        // Every fence line above flips the state, whichever character or length it uses. An odd
        // count means the line is inside a block.
        for (var line = 1; line < lineNumber; line++)
        {
            if (FenceLineRegex.IsMatch(GetLineText(document, line)))
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Wraps a non-empty selection in a Markdown emphasis/code marker when one
    /// of the marker characters is typed, the way the big word processors do:
    /// "*" gives italics, "_" italics too, "`" code, "[" a link, "(" a
    /// parenthesised aside, "~" strikethrough. Returns false when the typed
    /// character is not a wrapping marker or there is no selection, so the
    /// keypress proceeds as ordinary typing.
    /// </summary>
    /// <remarks>
    /// Markers are single characters only, and selections spanning lines are
    /// left alone - wrapping text that merely spans a line break is rare and
    /// the usual result of an over-eager selection.
    /// </remarks>
    public static bool TryWrapSelection(TextEditor editor, string typed)
    {
        if (editor.SelectionLength == 0 || typed.Length != 1)
        {
            return false;
        }

        // Symmetric markers close with the same character; "[" and "(" close with their partner.
        var (open, close) = typed[0] switch
        {
            '*' or '_' or '`' or '~' => (typed, typed),
            '[' => ("[", "]"),
            '(' => ("(", ")"),
            _ => ((string?)null, (string?)null),
        };
        if (open is null || close is null)
        {
            return false;
        }

        var document = editor.Document;
        var selStart = editor.SelectionStart;
        var selLength = editor.SelectionLength;
        var selected = editor.SelectedText;
        if (selected.Contains('\n') || selected.Contains('\r'))
        {
            return false;
        }

        document.BeginUpdate();
        try
        {
            // The closing character is inserted first, so selStart still points at the start of
            // the text.
            document.Insert(selStart + selLength, close);
            document.Insert(selStart, open);
        }
        finally
        {
            document.EndUpdate();
        }

        // The original text stays selected inside the new markers, so typing "*" again nests a
        // second pair. Example: "ab" becomes "**ab**".
        editor.Select(selStart + open.Length, selLength);
        return true;
    }

    /// <summary>
    /// Saves an image from the clipboard into the <c>images</c> folder next to
    /// the Markdown file and inserts an image link in its place. When
    /// something is selected, its text becomes the alternative text.
    /// </summary>
    /// <returns>
    /// True when the clipboard held only an image and therefore the paste was
    /// handled here; false when the ordinary text paste should run.
    /// </returns>
    /// <param name="report">Reports a problem with saving the image.</param>
    public static bool TryPasteImage(TextEditor editor, string? documentPath, Action<string> report)
    {
        BitmapSource? image;
        try
        {
            // An image seldom travels alone: copied text also arrives with
            // an image attached (a rendered view, an Office selection), and
            // dumping that image next to the document for what was meant as
            // plain text is more surprising than it is handy.
            var pasteImage = Clipboard.ContainsImage() && !Clipboard.ContainsText();
            // GetImage can still return null, and that is treated as no image.
            image = pasteImage ? Clipboard.GetImage() : null;
        }
        catch (ExternalException)
        {
            return false; // another program holds the clipboard; paste as usual
        }

        if (image is null)
        {
            return false;
        }

        // A null path means the document was never saved. A path with no folder part is handled
        // the same way.
        var documentFolder = documentPath is null
            ? null
            : Path.GetDirectoryName(documentPath);
        if (documentFolder is null)
        {
            report("画像を貼り付けるには、先にファイルを保存してください");
            // True here means the paste is handled and only the message is shown. The clipboard
            // holds no text for an ordinary paste anyway.
            return true;
        }

        var folder = Path.Combine(documentFolder, ImageFolderName);
        // The name has a resolution of one second, so two pastes within the same second get "-1",
        // "-2" and so on added by the loop below.
        var baseName = "image-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var path = Path.Combine(folder, baseName + ".png");
        try
        {
            Directory.CreateDirectory(folder);
            var suffix = 1;
            // File.Create would overwrite an existing file, so the loop moves on until the name is
            // free.
            while (File.Exists(path))
            {
                path = Path.Combine(folder, baseName + "-" + suffix + ".png");
                suffix++;
            }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using (var file = File.Create(path))
            {
                encoder.Save(file);
            }
        }
        catch (IOException exception)
        {
            report("画像を保存できませんでした: " + exception.Message);
            return true;
        }
        catch (UnauthorizedAccessException exception)
        {
            report("画像を保存できませんでした: " + exception.Message);
            return true;
        }

        var alt = editor.SelectedText;
        if (alt.Contains('\n') || alt.Contains('\r'))
        {
            alt = string.Empty; // a multi-line selection is not alt text
        }

        // The link always uses "/", so it works as a relative URL whatever separator the file
        // system uses.
        var link = "![" + alt + "](" + ImageFolderName
            + "/" + Path.GetFileName(path) + ")";
        var insertAt = editor.SelectionStart;
        editor.Document.Replace(insertAt, editor.SelectionLength, link);
        editor.CaretOffset = insertAt + link.Length;
        // The same callback also reports success, with the full path of the saved file.
        report("画像を保存しました: " + path);
        return true;
    }

    /// <summary>
    /// The selection as whole lines. Lines selected by dragging the left
    /// margin end at the start of the line after the block; that line is not
    /// counted.
    /// </summary>
    private static void GetSelectedLineNumbers(TextEditor editor, out int first, out int last)
    {
        var document = editor.Document;
        var selStart = editor.SelectionStart;
        var selEnd = selStart + editor.SelectionLength;
        var firstLine = document.GetLineByOffset(selStart);
        var lastLine = document.GetLineByOffset(selEnd);

        first = firstLine.LineNumber;
        last = lastLine.LineNumber;
        if (selEnd > selStart && selEnd == lastLine.Offset && last > first)
        {
            last--;
        }
    }

    private static string GetLineText(TextDocument document, int lineNumber)
    {
        var line = document.GetLineByNumber(lineNumber);
        return document.GetText(line.Offset, line.Length);
    }

    private static int GetIndentLength(string text)
    {
        var index = 0;
        while (index < text.Length && (text[index] == ' ' || text[index] == '\t'))
        {
            index++;
        }

        return index;
    }

    private static bool IsBlank(string text) => text.Trim().Length == 0;
}
