// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// The text model uses no WPF type, so it also runs in tests on Linux.
using System.Collections.ObjectModel;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Marks one state of a document's text; a new one is made after every change.</summary>
public interface ITextSourceVersion
{
}

/// <summary>The text of one document, split into lines, with change notification.</summary>
public sealed class TextDocument
{
    private string _text;
    private List<DocumentLine> _lineList;
    private ReadOnlyCollection<DocumentLine> _lines;
    private int _updateDepth;
    private bool _changedInUpdate;

    public TextDocument()
        : this(string.Empty)
    {
    }

    /// <summary>Creates a document holding <paramref name="text"/>; it starts as the original file.</summary>
    public TextDocument(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _text = text;
        _lineList = DocumentLine.Split(text)
            .Select((span, i) => new DocumentLine(this, i + 1, span.Offset, span.Length, span.Delimiter))
            .ToList();
        _lines = _lineList.AsReadOnly();
        Version = new TextVersion();
    }

    /// <summary>Raised after each change, or once when the outermost update ends if anything changed.</summary>
    public event EventHandler? TextChanged;

    /// <summary>Raised at once for every single change: offset, removed length, inserted length.</summary>
    internal event Action<int, int, int>? Changed;

    /// <summary>Gets or sets the whole text; setting it is one change.</summary>
    public string Text
    {
        get => _text;
        set => Replace(0, TextLength, value);
    }

    public int TextLength => _text.Length;

    /// <summary>Gets the lines in order; line objects live on and follow later changes.</summary>
    public IList<DocumentLine> Lines => _lines;

    /// <summary>Gets the number of lines (at least 1).</summary>
    public int LineCount => _lineList.Count;

    /// <summary>Gets the undo stack, which tracks whether the text is still the original file's.</summary>
    public UndoStack UndoStack { get; } = new();

    /// <summary>Gets the current version; compare by reference to see a change.</summary>
    public ITextSourceVersion? Version { get; private set; }

    /// <summary>Gets whether an update started by <see cref="BeginUpdate"/> is open.</summary>
    internal bool IsInUpdate => _updateDepth > 0;

    /// <summary>Gets the line with the 1-based <paramref name="number"/>.</summary>
    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > LineCount)
        {
            throw new ArgumentOutOfRangeException(nameof(number), number, $"Must be between 1 and {LineCount}.");
        }

        return _lineList[number - 1];
    }

    /// <summary>Gets the line containing <paramref name="offset"/> (a line break belongs to its line).</summary>
    public DocumentLine GetLineByOffset(int offset)
    {
        CheckOffset(offset, nameof(offset));
        return _lineList[IndexOfLine(_lineList, offset)];
    }

    /// <summary>Gets the 1-based line and column of <paramref name="offset"/>.</summary>
    public TextLocation GetLocation(int offset)
    {
        DocumentLine line = GetLineByOffset(offset);
        return new TextLocation(line.LineNumber, offset - line.Offset + 1);
    }

    public char GetCharAt(int offset)
    {
        if (offset < 0 || offset >= TextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Must be between 0 and {TextLength - 1}.");
        }

        return _text[offset];
    }

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public string GetText(ISegment segment)
    {
        ArgumentNullException.ThrowIfNull(segment);
        return GetText(segment.Offset, segment.Length);
    }

    public void Insert(int offset, string text) => Replace(offset, 0, text);

    public void Remove(int offset, int length) => Replace(offset, length, string.Empty);

    public void Replace(int offset, int length, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        CheckRange(offset, length);
        if (length == 0 && text.Length == 0)
        {
            return;
        }

        _text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
        UpdateLines(offset, length);
        Version = new TextVersion();
        UndoStack.OnDocumentChanged();
        Changed?.Invoke(offset, length, text.Length);
        if (_updateDepth > 0)
        {
            _changedInUpdate = true;
        }
        else
        {
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Starts a group of changes that raises <see cref="TextChanged"/> once; calls nest.</summary>
    public void BeginUpdate() => _updateDepth++;

    public void EndUpdate()
    {
        if (_updateDepth == 0)
        {
            throw new InvalidOperationException("EndUpdate was called without BeginUpdate.");
        }

        if (--_updateDepth == 0 && _changedInUpdate)
        {
            _changedInUpdate = false;
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Re-splits the text and keeps line objects the way AvalonEdit does: lines up to the one holding
    /// the change keep their object, lines wholly after the removed range move, the ones in it are dropped.
    /// </summary>
    private void UpdateLines(int offset, int removedLength)
    {
        List<(int Offset, int Length, int Delimiter)> spans = DocumentLine.Split(_text);
        int startIndex = IndexOfLine(_lineList, offset);
        int tailIndex = startIndex + 1;
        while (tailIndex < _lineList.Count && _lineList[tailIndex].Offset <= offset + removedLength)
        {
            tailIndex++;
        }

        int added = spans.Count - (startIndex + 1) - (_lineList.Count - tailIndex);
        bool reuse = added >= 0;
        for (int i = reuse ? startIndex + 1 : 0; i < (reuse ? tailIndex : _lineList.Count); i++)
        {
            _lineList[i].MarkDeleted();
        }

        var lines = new List<DocumentLine>(spans.Count);
        for (int i = 0; i < spans.Count; i++)
        {
            var (lineOffset, length, delimiter) = spans[i];
            DocumentLine? line = !reuse ? null
                : i <= startIndex ? _lineList[i]
                : i > startIndex + added ? _lineList[tailIndex + i - (startIndex + 1 + added)]
                : null;
            if (line is null)
            {
                line = new DocumentLine(this, i + 1, lineOffset, length, delimiter);
            }
            else
            {
                line.Update(i + 1, lineOffset, length, delimiter);
            }

            lines.Add(line);
        }

        _lineList = lines;
        _lines = lines.AsReadOnly();
    }

    /// <summary>Finds the index of the last line starting at or before <paramref name="offset"/>.</summary>
    private static int IndexOfLine(List<DocumentLine> lines, int offset)
    {
        int low = 0;
        int high = lines.Count - 1;
        while (low < high)
        {
            int mid = (low + high + 1) / 2;
            if (lines[mid].Offset <= offset)
            {
                low = mid;
            }
            else
            {
                high = mid - 1;
            }
        }

        return low;
    }

    private void CheckOffset(int offset, string name)
    {
        if (offset < 0 || offset > TextLength)
        {
            throw new ArgumentOutOfRangeException(name, offset, $"Must be between 0 and {TextLength}.");
        }
    }

    private void CheckRange(int offset, int length)
    {
        CheckOffset(offset, nameof(offset));
        if (length < 0 || offset + length > TextLength)
        {
            throw new ArgumentOutOfRangeException(nameof(length), length, $"Must be between 0 and {TextLength - offset}.");
        }
    }

    /// <summary>One version of the text, only ever compared by reference.</summary>
    private sealed class TextVersion : ITextSourceVersion
    {
    }
}
