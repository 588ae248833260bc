// Stand-in for AvalonEdit, which no registry here serves: written from IxviNor's callers.
// Renderer and colorizer types, so IxviNor's renderers compile; this view never calls them.
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

/// <summary>Draws behind the text of a <see cref="TextView"/>.</summary>
public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

/// <summary>Changes how visual lines look.</summary>
public interface IVisualLineTransformer
{
}

/// <summary>What a colorizer sees while a line is built.</summary>
public interface ITextRunConstructionContext
{
    TextDocument Document { get; }
}

/// <summary>The text run properties of a <see cref="VisualLineElement"/>.</summary>
public sealed class VisualLineElementTextRunProperties
{
    internal VisualLineElementTextRunProperties(Typeface typeface, Brush? foregroundBrush)
    {
        Typeface = typeface;
        ForegroundBrush = foregroundBrush;
    }

    public Typeface Typeface { get; private set; }

    public Brush? ForegroundBrush { get; private set; }

    public void SetForegroundBrush(Brush foregroundBrush) => ForegroundBrush = foregroundBrush;

    public void SetTypeface(Typeface typeface) => Typeface = typeface;
}

/// <summary>A piece of a visual line.</summary>
public class VisualLineElement
{
    internal VisualLineElement(VisualLineElementTextRunProperties textRunProperties)
    {
        TextRunProperties = textRunProperties;
    }

    public VisualLineElementTextRunProperties TextRunProperties { get; }
}

/// <summary>Colours document lines one at a time.</summary>
public abstract class DocumentColorizingTransformer : IVisualLineTransformer
{
    /// <summary>Gets the context of the line being coloured; this view builds no lines, so it throws.</summary>
    protected ITextRunConstructionContext CurrentContext =>
        throw new InvalidOperationException("This stand-in view builds no lines.");

    protected abstract void ColorizeLine(DocumentLine line);

    /// <summary>Applies <paramref name="action"/> to the elements between the offsets (none here).</summary>
    protected void ChangeLinePart(int startOffset, int endOffset, Action<VisualLineElement> action)
    {
        ArgumentNullException.ThrowIfNull(action);
    }
}

/// <summary>Builds the outline of text segments (empty here: there are no visual lines).</summary>
public sealed class BackgroundGeometryBuilder
{
    public double CornerRadius { get; set; }

    /// <summary>Gets the boxes covering a segment: none here.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment, bool extendToFullWidthAtLineEnd = false) => [];

    public void AddSegment(TextView textView, ISegment segment)
    {
    }

    /// <summary>Gets the outline, or <c>null</c> when nothing was added.</summary>
    public Geometry? CreateGeometry() => null;
}
