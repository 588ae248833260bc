// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// TextArea and Caret hand everything to their TextEditor, which keeps caret and selection.
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

/// <summary>The editing area of a <see cref="TextEditor"/>: its view, caret and selection look.</summary>
public class TextArea : Control
{
    private readonly TextEditor _editor;
    private Brush? _selectionBrush;

    internal TextArea(TextEditor editor)
    {
        _editor = editor;
        TextView = new TextView(editor);
        Caret = new Caret(editor);
    }

    public event EventHandler? SelectionChanged;

    public TextView TextView { get; }

    public Caret Caret { get; }

    /// <summary>Gets or sets the selection background; it is applied to the TextBox.</summary>
    public Brush? SelectionBrush
    {
        get => _selectionBrush;
        set
        {
            _selectionBrush = value;
            _editor.ApplySelectionBrush();
        }
    }

    /// <summary>Gets or sets the selection outline (kept, not drawn).</summary>
    public Pen? SelectionBorder { get; set; }

    /// <summary>Gets or sets the selected text's colour (kept, not applied).</summary>
    public Brush? SelectionForeground { get; set; }

    /// <summary>Gets or sets the selection's corner radius (kept, not drawn).</summary>
    public double SelectionCornerRadius { get; set; }

    internal void OnSelectionChanged() => SelectionChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>The caret of a <see cref="TextEditor"/>.</summary>
public sealed class Caret
{
    private readonly TextEditor _editor;

    internal Caret(TextEditor editor)
    {
        _editor = editor;
    }

    public event EventHandler? PositionChanged;

    /// <summary>Gets or sets the caret offset; setting it clears the selection.</summary>
    public int Offset
    {
        get => _editor.CaretOffset;
        set => _editor.CaretOffset = value;
    }

    public int Line => _editor.Document.GetLocation(Offset).Line;

    public int Column => _editor.Document.GetLocation(Offset).Column;

    public void BringCaretToView() => _editor.BringOffsetIntoView(Offset);

    internal void OnPositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}
