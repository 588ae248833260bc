// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// Only tracks whether the text is still the original file's; no caller undoes through it.
using System.ComponentModel;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>Tracks whether a document still holds the text of its original file.</summary>
public sealed class UndoStack : INotifyPropertyChanged
{
    private bool _isOriginalFile = true;
    private int _groupDepth;

    internal UndoStack()
    {
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Gets whether the text is unchanged since <see cref="MarkAsOriginalFile"/> (or since creation).</summary>
    public bool IsOriginalFile => _isOriginalFile;

    public void MarkAsOriginalFile() => SetIsOriginalFile(true);

    /// <summary>Starts a group of changes; groups nest.</summary>
    public void StartUndoGroup() => _groupDepth++;

    public void EndUndoGroup()
    {
        if (_groupDepth == 0)
        {
            throw new InvalidOperationException("EndUndoGroup was called without StartUndoGroup.");
        }

        _groupDepth--;
    }

    internal void OnDocumentChanged() => SetIsOriginalFile(false);

    private void SetIsOriginalFile(bool value)
    {
        if (_isOriginalFile != value)
        {
            _isOriginalFile = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOriginalFile)));
        }
    }
}

/// <summary>Helpers on document text.</summary>
public static class TextUtilities
{
    /// <summary>
    /// Gets the line break of line <paramref name="lineNumber"/>, or else of the line before it,
    /// or else "\r\n".
    /// </summary>
    public static string GetNewLineFromDocument(TextDocument document, int lineNumber)
    {
        ArgumentNullException.ThrowIfNull(document);
        DocumentLine line = document.GetLineByNumber(lineNumber);
        if (line.DelimiterLength == 0 && lineNumber > 1)
        {
            line = document.GetLineByNumber(lineNumber - 1);
        }

        return line.DelimiterLength == 0 ? "\r\n" : document.GetText(line.EndOffset, line.DelimiterLength);
    }
}
