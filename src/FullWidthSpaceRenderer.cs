/*
 * Draws a small square outline over each ideographic space character (U+3000) in the visible
 * lines, on the editor's background layer, when the renderer is enabled. Draw walks the document
 * lines of each visual line, and DrawLine finds every such character in a line's text and asks
 * AvalonEdit for that single character's on-screen rectangles. SetBorder swaps in a frozen pen for
 * the outline colour.
 */
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace IxviNor;

// 全角スペース（U+3000）の位置に枠を描いて見えるようにする。
internal sealed class FullWidthSpaceRenderer : IBackgroundRenderer
{
    private const char FullWidthSpace = '\u3000';
    private const double SquareInset = 6;
    private Pen _pen = new( Brushes.Gray, 1 );

    public bool IsEnabled { get; set; }
    public KnownLayer Layer => KnownLayer.Background;

    public void SetBorder( Brush brush )
    {
        var pen = new Pen( brush, 1 );
        pen.Freeze();
        _pen = pen;
    }

    public void Draw( TextView textView, DrawingContext drawingContext )
    {
        if ( !IsEnabled || textView.Document == null || !textView.VisualLinesValid )
        {
            return;
        }

        foreach ( var visualLine in textView.VisualLines )
        {
            // One visual line can cover several document lines, for example when folding collapses
            // them, so each is scanned up to LastDocumentLine.
            for ( var line = visualLine.FirstDocumentLine; line != null; line = line.NextLine )
            {
                DrawLine( textView, drawingContext, line );
                if ( line == visualLine.LastDocumentLine )
                {
                    break;
                }
            }
        }
    }

    private void DrawLine( TextView textView, DrawingContext drawingContext, DocumentLine line )
    {
        if ( line.Length == 0 )
        {
            return;
        }

        string text = textView.Document.GetText( line );
        int column = text.IndexOf( FullWidthSpace );
        while ( column >= 0 )
        {
            var segment = new TextSegment { StartOffset = line.Offset + column, Length = 1 };
            var rects = BackgroundGeometryBuilder.GetRectsForSegment( textView, segment );
            foreach ( var rect in rects )
            {
                // 枠を全角セルの内側に置き、0.5 ずらしてピクセル境界にそろえる。
                double size = System.Math.Min( rect.Width - SquareInset, rect.Height - SquareInset );
                // For a 16 by 20 cell the size is min(10, 14) = 10 and the square is centred.
                // Cells leaving 3 pixels or less draw nothing.
                if ( size <= 3 )
                {
                    continue;
                }
                double left = System.Math.Floor( rect.X + ( rect.Width - size ) / 2 ) + 0.5;
                double top = System.Math.Floor( rect.Y + ( rect.Height - size ) / 2 ) + 0.5;
                drawingContext.DrawRectangle( null, _pen, new Rect( left, top, size, size ) );
            }
            column = text.IndexOf( FullWidthSpace, column + 1 );
        }
    }
}
