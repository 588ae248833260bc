/*
 * An adorner that draws one 2-pixel blue line between two fixed points over the tab list while a
 * tab is dragged. The points are read-only, so a new position needs a new adorner.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace IxviNor;

/// <summary>タブをドラッグしている間、挿入位置に線を描く装飾。</summary>
internal sealed class DropLineAdorner : Adorner
{
    private static readonly Pen LinePen = CreatePen();

    private readonly Point _start;
    private readonly Point _end;

    /// <param name="adornedElement">線を描く要素(タブの一覧)</param>
    /// <param name="start">線の始点(要素内の座標)</param>
    /// <param name="end">線の終点(要素内の座標)</param>
    public DropLineAdorner(UIElement adornedElement, Point start, Point end)
        : base(adornedElement)
    {
        _start = start;
        _end = end;
        // Not hit-testable, so mouse and drop input pass through to the tab list underneath.
        IsHitTestVisible = false;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawLine(LinePen, _start, _end);
    }

    private static Pen CreatePen()
    {
        Pen pen = new(BrushHelper.Create("#3794FF"), 2);
        pen.Freeze();
        return pen;
    }
}
