// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// Segments, lines and locations of the text model; no WPF type.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of a document's text.</summary>
public interface ISegment
{
    int Offset { get; }

    int Length { get; }

    int EndOffset { get; }
}

/// <summary>A free-standing segment, set by its start and length.</summary>
public sealed class TextSegment : ISegment
{
    public int StartOffset { get; set; }

    public int Length { get; set; }

    public int EndOffset => StartOffset + Length;

    int ISegment.Offset => StartOffset;
}

/// <summary>A 1-based line and column in a document.</summary>
public readonly record struct TextLocation(int Line, int Column);

/// <summary>
/// One line of a <see cref="TextDocument"/>. The object lives on across changes and its offsets follow
/// them, as long as the line is not removed.
/// </summary>
public sealed class DocumentLine : ISegment
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document, int lineNumber, int offset, int length, int delimiterLength)
    {
        _document = document;
        Update(lineNumber, offset, length, delimiterLength);
    }

    public int Offset { get; private set; }

    /// <summary>Gets the number of characters, without the line break.</summary>
    public int Length { get; private set; }

    /// <summary>Gets the offset of the line break (the end of the text of the line).</summary>
    public int EndOffset => Offset + Length;

    /// <summary>Gets the length of the line break: 2 for CRLF, 1 for LF or CR, 0 for the last line.</summary>
    public int DelimiterLength { get; private set; }

    public int LineNumber { get; private set; }

    /// <summary>Gets whether the line was removed from the document.</summary>
    internal bool IsDeleted { get; private set; }

    /// <summary>Gets the line after this one, or <c>null</c> for the last line.</summary>
    public DocumentLine? NextLine =>
        !IsDeleted && LineNumber < _document.LineCount ? _document.Lines[LineNumber] : null;

    internal void Update(int lineNumber, int offset, int length, int delimiterLength)
    {
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
        DelimiterLength = delimiterLength;
    }

    internal void MarkDeleted() => IsDeleted = true;

    /// <summary>Splits <paramref name="text"/> at CRLF, LF and CR into line spans.</summary>
    internal static List<(int Offset, int Length, int Delimiter)> Split(string text)
    {
        var spans = new List<(int Offset, int Length, int Delimiter)>();
        int start = 0;
        int index = text.AsSpan().IndexOfAny('\r', '\n');
        while (index >= 0)
        {
            int breakAt = start + index;
            int delimiter = text[breakAt] == '\r' && breakAt + 1 < text.Length && text[breakAt + 1] == '\n' ? 2 : 1;
            spans.Add((start, breakAt - start, delimiter));
            start = breakAt + delimiter;
            index = text.AsSpan(start).IndexOfAny('\r', '\n');
        }

        spans.Add((start, text.Length - start, 0));
        return spans;
    }
}
