// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// The view measures through the editor's TextBox; it builds no visual lines and draws nothing itself.
using System.Collections.ObjectModel;
using System.Windows;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>Layers of the view that renderers draw on.</summary>
public enum KnownLayer
{
    Background,
    Selection,
}

/// <summary>Which height of a line a visual position refers to.</summary>
public enum VisualYPosition
{
    LineTop,
}

/// <summary>A laid-out line of the view (never made by this stand-in).</summary>
public sealed class VisualLine
{
    internal VisualLine(DocumentLine firstDocumentLine, DocumentLine lastDocumentLine, double visualTop, double height)
    {
        FirstDocumentLine = firstDocumentLine;
        LastDocumentLine = lastDocumentLine;
        VisualTop = visualTop;
        Height = height;
    }

    public DocumentLine FirstDocumentLine { get; }

    public DocumentLine LastDocumentLine { get; }

    public double VisualTop { get; }

    public double Height { get; }
}

/// <summary>The view of a <see cref="TextEditor"/>: positions, scroll state and the renderer lists.</summary>
public class TextView : FrameworkElement
{
    private readonly TextEditor _editor;

    internal TextView(TextEditor editor)
    {
        _editor = editor;
    }

    /// <summary>Raised when the shown lines may have changed (text, size or scroll).</summary>
    public event EventHandler? VisualLinesChanged;

    public event EventHandler? ScrollOffsetChanged;

    public TextDocument Document => _editor.Document;

    /// <summary>Gets the laid-out lines: always empty here.</summary>
    public ReadOnlyCollection<VisualLine> VisualLines { get; } = ReadOnlyCollection<VisualLine>.Empty;

    /// <summary>Gets whether <see cref="VisualLines"/> is valid: never here, so renderers draw nothing.</summary>
    public bool VisualLinesValid => false;

    /// <summary>Gets the height of the whole text.</summary>
    public double DocumentHeight => _editor.TextHeight > 0 ? _editor.TextHeight : Document.LineCount * LineHeight;

    public double VerticalOffset => _editor.VerticalOffset;

    public Vector ScrollOffset => new(_editor.HorizontalOffset, _editor.VerticalOffset);

    /// <summary>Gets the background renderers (kept, not called).</summary>
    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    /// <summary>Gets the line transformers (kept, not called).</summary>
    public IList<IVisualLineTransformer> LineTransformers { get; } = new List<IVisualLineTransformer>();

    private double LineHeight => _editor.FontSize * _editor.FontFamily.LineSpacing;

    /// <summary>Asks for a layer to be drawn again (nothing to do here).</summary>
    public void InvalidateLayer(KnownLayer knownLayer)
    {
    }

    /// <summary>Asks for the view to be drawn again.</summary>
    public void Redraw() => _editor.InvalidateVisual();

    /// <summary>Brings the layout up to date.</summary>
    public void EnsureVisualLines() => _editor.UpdateTextLayout();

    /// <summary>Gets the laid-out line of a document line: always <c>null</c> here.</summary>
    public VisualLine? GetVisualLine(int documentLineNumber) => null;

    /// <summary>Gets the top of a 1-based line in document coordinates.</summary>
    public double GetVisualTopByDocumentLine(int line)
    {
        // This stub clamps an out-of-range line number to the first or last line, while
        // AvalonEdit's GetLineByNumber throws for it.
        int number = Math.Clamp(line, 1, Document.LineCount);
        Rect rect = _editor.GetCharacterRect(Document.GetLineByNumber(number).Offset);
        return rect.IsEmpty ? (number - 1) * LineHeight : rect.Top;
    }

    /// <summary>Gets the point of a position in document coordinates.</summary>
    public Point GetVisualPosition(TextViewPosition position, VisualYPosition yPositionMode)
    {
        // Line and column are clamped here as well, so a position outside the document gives the
        // nearest point instead of an exception.
        DocumentLine line = Document.GetLineByNumber(Math.Clamp(position.Line, 1, Document.LineCount));
        Rect rect = _editor.GetCharacterRect(line.Offset + Math.Clamp(position.Column - 1, 0, line.Length));
        return rect.IsEmpty ? new Point(0, GetVisualTopByDocumentLine(line.LineNumber)) : rect.TopLeft;
    }

    internal void OnVisualLinesChanged() => VisualLinesChanged?.Invoke(this, EventArgs.Empty);

    internal void OnScrollOffsetChanged() => ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
}
