/*
 * Paints background highlights behind search matches in the visible part of the editor, on the
 * selection layer. Update only stores the match list and current index; nothing is repainted until
 * the view next calls Draw. Draw expects matches sorted by ascending offset. It uses a binary
 * search to find the first match that reaches the viewport, then walks forward until it passes the
 * view end. If line highlighting is enabled, whole lines are filled first, and then each match
 * gets a rounded shape, with the current match drawn using CurrentBrush and CurrentPen. Matches
 * that reach beyond the current document length are skipped.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace IxviNor;

/// <summary>
/// 検索結果の文字を背景色で塗るレンダラーです。
/// </summary>
internal sealed class MatchHighlightRenderer : IBackgroundRenderer
{
    /// <summary>一致箇所の背景ブラシを取得または設定します。</summary>
    public Brush MatchBrush { get; set; } = Brushes.Khaki;

    /// <summary>現在の一致箇所の背景ブラシを取得または設定します。</summary>
    public Brush CurrentBrush { get; set; } = Brushes.Orange;

    /// <summary>一致を含む行の背景ブラシを取得または設定します。</summary>
    public Brush LineBrush { get; set; } = Brushes.Transparent;

    /// <summary>行ごと強調表示するかどうかを取得または設定します。</summary>
    public bool HighlightLines { get; set; }

    /// <summary>現在の一致箇所の枠線を取得または設定します。</summary>
    public Pen? CurrentPen { get; set; }

    /// <summary>レンダラーを描くレイヤーを取得します。</summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>
    /// Starts empty, so Draw returns at once until Update supplies matches.
    /// </summary>
    private IReadOnlyList<MatchRange> _matches = [];
    /// <summary>
    /// -1 means there is no current match, and any index that is never reached as i in Draw has the
    /// same effect.
    /// </summary>
    private int _currentIndex = -1;

    /// <summary>一致一覧と現在の一致の添字を更新します。</summary>
    /// <param name="matches">一致箇所の一覧です。</param>
    /// <param name="currentIndex">現在の一致の添字です。</param>
    public void Update(IReadOnlyList<MatchRange> matches, int currentIndex)
    {
        _matches = matches;
        _currentIndex = currentIndex;
    }

    /// <summary>表示中の行に一致箇所の背景を描画します。</summary>
    /// <param name="textView">描画先のビューです。</param>
    /// <param name="drawingContext">描画に使うコンテキストです。</param>
    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // Drawing is skipped when there is nothing to draw or the visual lines cannot be used for
        // geometry.
        if (_matches.Count == 0 || textView.Document is null || !textView.VisualLinesValid
            || textView.VisualLines.Count == 0)
        {
            return;
        }

        int textLength = textView.Document.TextLength;
        // The view span runs from the start of the first visual line's first document line to the
        // end of the last visual line's last document line.
        int viewStart = textView.VisualLines[0].FirstDocumentLine.Offset;
        int viewEnd = textView.VisualLines[textView.VisualLines.Count - 1].LastDocumentLine.EndOffset;
        int first = FindFirstVisible(viewStart);

        // Line backgrounds are drawn first so that the match shapes appear on top of them.
        if (HighlightLines)
        {
            DrawLines(textView, drawingContext, first, viewEnd, textLength);
        }

        for (int i = first; i < _matches.Count; i++)
        {
            MatchRange match = _matches[i];
            // Because matches are sorted, the first match past the view end ends the loop.
            if (match.Offset > viewEnd)
            {
                break;
            }

            // The match must fit entirely inside the current text, because the segment is built
            // from both its offset and its length.
            if (match.Offset + match.Length > textLength)
            {
                continue;
            }

            var segment = new TextSegment { StartOffset = match.Offset, Length = match.Length };
            // A new builder is used for each match so that each match gets its own rounded
            // geometry.
            var builder = new BackgroundGeometryBuilder { CornerRadius = 2 };
            builder.AddSegment(textView, segment);
            // The builder can return null when the segment produces no visible rectangles.
            Geometry? geometry = builder.CreateGeometry();
            if (geometry is not null)
            {
                bool isCurrent = i == _currentIndex;
                drawingContext.DrawGeometry(isCurrent ? CurrentBrush : MatchBrush, isCurrent ? CurrentPen : null, geometry);
            }
        }
    }

    /// <summary>一致箇所のある行を背景色で塗ります。</summary>
    /// <param name="textView">描画先のビューです。</param>
    /// <param name="drawingContext">描画に使うコンテキストです。</param>
    /// <param name="firstIndex">表示範囲の先頭にある一致の添字です。</param>
    /// <param name="viewEnd">表示範囲の末尾です。</param>
    /// <param name="textLength">文書の長さです。</param>
    private void DrawLines(TextView textView, DrawingContext drawingContext, int firstIndex, int viewEnd, int textLength)
    {
        // Matches are sorted, so tracking the last line that was filled is enough to fill each
        // line only once.
        int lastLine = -1;
        double width = textView.ActualWidth;

        for (int i = firstIndex; i < _matches.Count; i++)
        {
            MatchRange match = _matches[i];
            if (match.Offset > viewEnd)
            {
                break;
            }

            // Only the start offset is checked here, because only the start offset is needed to
            // find the line.
            if (match.Offset > textLength)
            {
                continue;
            }

            int lineNumber = textView.Document.GetLineByOffset(match.Offset).LineNumber;
            if (lineNumber == lastLine)
            {
                continue;
            }

            lastLine = lineNumber;
            // The result is null for lines that have no current visual line, and those lines are
            // skipped.
            VisualLine? visualLine = textView.GetVisualLine(lineNumber);
            if (visualLine is null)
            {
                continue;
            }

            // VisualTop is measured in document coordinates, so subtracting the scroll offset
            // gives the position in the view. The rectangle spans the full width of the view.
            double top = visualLine.VisualTop - textView.ScrollOffset.Y;
            drawingContext.DrawRectangle(LineBrush, null, new Rect(0, top, width, visualLine.Height));
        }
    }

    /// <summary>表示開始位置にかかる先頭の一致の添字を二分探索で求めます。</summary>
    /// <param name="viewStart">表示範囲の先頭のオフセットです。</param>
    /// <returns>あるとき先頭の一致の添字、ないとき一致の件数です。</returns>
    private int FindFirstVisible(int viewStart)
    {
        // This is a lower-bound search for the first match whose end is at or after viewStart. For
        // match ends of 5, 20 and 40 with viewStart 18, it returns 1. A match ending exactly at
        // viewStart counts as visible. If no match qualifies, the result is Count, and the loops
        // in Draw do nothing.
        int low = 0;
        int high = _matches.Count;
        while (low < high)
        {
            int mid = (low + high) / 2;
            MatchRange match = _matches[mid];
            if (match.Offset + match.Length < viewStart)
            {
                low = mid + 1;
            }
            else
            {
                high = mid;
            }
        }

        return low;
    }
}
