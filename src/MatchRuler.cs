/*
 * Draws tick marks over the editor's vertical scrollbar to show where search matches lie in the
 * document. It sets IsHitTestVisible to false, so mouse input passes through to the scrollbar.
 * Update stores the matches and current index and requests a redraw. Attach subscribes to
 * visual-line changes, and a redraw follows only when the document height has changed, so
 * scrolling alone does not redraw. OnRender finds the scrollbar track from the editor template's
 * ScrollViewer using fixed arrow-button and bar sizes. It places each match at its line's top as a
 * fraction of document height, skips ticks that would land within 2 units of the previous one, and
 * then draws a larger mark for the current match.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace IxviNor;

/// <summary>
/// 検索結果の位置を縦スクロールバー上に印で示す目盛りです。
/// </summary>
internal sealed class MatchRuler : FrameworkElement
{
    /// <summary>
    /// These sizes are fixed constants rather than values measured from the scrollbar template.
    /// </summary>
    private const double ArrowButtonSize = 12;
    private const double ScrollBarWidth = 12;

    private readonly TextEditor _editor;
    private IReadOnlyList<MatchRange> _matches = [];
    private int _currentIndex = -1;
    /// <summary>
    /// Set in OnRender and compared in TextView_VisualLinesChanged to detect a change in height.
    /// </summary>
    private double _lastDocumentHeight;
    /// <summary>
    /// Looked up lazily from the editor template. It stays null, and the lookup is retried, until
    /// the template provides it.
    /// </summary>
    private ScrollViewer? _scrollViewer;

    /// <summary>一致箇所の色を取得または設定します。</summary>
    public Brush MatchBrush { get; set; } = Brushes.Orange;

    /// <summary>現在の一致を示す色を取得または設定します。</summary>
    public Brush CurrentBrush { get; set; } = Brushes.DodgerBlue;

    /// <summary>一致箇所の目盛りを扱うインスタンスを初期化します。</summary>
    /// <param name="editor">目盛りを表示する編集コントロールです。</param>
    public MatchRuler(TextEditor editor)
    {
        _editor = editor;
        IsHitTestVisible = false;
    }

    /// <summary>編集コントロールの表示範囲の変更を監視します。</summary>
    public void Attach()
    {
        // While subscribed, the TextView holds a reference to this ruler, so each Attach should be
        // paired with a Detach.
        _editor.TextArea.TextView.VisualLinesChanged += TextView_VisualLinesChanged;
    }

    /// <summary>監視を外します。</summary>
    public void Detach()
    {
        _editor.TextArea.TextView.VisualLinesChanged -= TextView_VisualLinesChanged;
    }

    /// <summary>一致一覧と現在の一致の添字を更新します。</summary>
    /// <param name="matches">一致箇所の一覧です。</param>
    /// <param name="currentIndex">現在の一致の添字です。</param>
    public void Update(IReadOnlyList<MatchRange> matches, int currentIndex)
    {
        _matches = matches;
        _currentIndex = currentIndex;
        InvalidateVisual();
    }

    /// <summary>文書の高さが変わったとき、目盛りを描き直します。</summary>
    /// <param name="sender">イベントの発生元です。</param>
    /// <param name="e">イベントの引数です。</param>
    private void TextView_VisualLinesChanged(object? sender, EventArgs e)
    {
        // The 0.5 tolerance ignores tiny changes. Scrolling does not change DocumentHeight, and
        // tick positions depend only on the document, so scrolling needs no redraw.
        if (Math.Abs(_editor.TextArea.TextView.DocumentHeight - _lastDocumentHeight) > 0.5)
        {
            InvalidateVisual();
        }
    }

    /// <summary>目盛りを描く帯の範囲を求めます。</summary>
    /// <param name="top">帯の上端のコントロール内での位置です。</param>
    /// <param name="height">帯の高さです。</param>
    /// <returns>範囲を求められるときは <c>true</c>、そうでないとき <c>false</c> を返します。</returns>
    private bool TryGetTrack(out double top, out double height)
    {
        top = 0;
        height = 0;

        // FindName returns the named part only after the template has been applied. Until then the
        // method returns false and no ticks are drawn.
        _scrollViewer ??= _editor.Template?.FindName("PART_ScrollViewer", _editor) as ScrollViewer;
        if (_scrollViewer is null)
        {
            return false;
        }

        try
        {
            // TransformToAncestor throws InvalidOperationException when the editor is not an
            // ancestor of the ScrollViewer, and that case is treated as no track.
            Point origin = _scrollViewer.TransformToAncestor(_editor).Transform(new Point(0, 0));
            bool horizontalBarVisible = _scrollViewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible;
            // For example, a ScrollViewer at y 0 with height 400 and a visible horizontal bar
            // gives a top of 12 and a height of 400 - 24 - 12 = 364.
            top = origin.Y + ArrowButtonSize;
            height = _scrollViewer.ActualHeight - ArrowButtonSize * 2 - (horizontalBarVisible ? ScrollBarWidth : 0);
        }
        catch (InvalidOperationException)
        {
            return false;
        }

        // A track of zero or negative height, as in a very short editor, draws nothing.
        return height > 0;
    }

    /// <summary>文書の高さを基準に縦スクロールバーと同じ率へ目盛りを配置し、現在の一致を大きめの印で強調します。</summary>
    /// <param name="drawingContext">描画に使うコンテキストです。</param>
    protected override void OnRender(DrawingContext drawingContext)
    {
        TextView textView = _editor.TextArea.TextView;
        double documentHeight = textView.DocumentHeight;
        // The height is recorded before the early return, so later height checks compare against
        // the last render even when nothing was drawn.
        _lastDocumentHeight = documentHeight;

        if (_matches.Count == 0 || textView.Document is null || documentHeight <= 0
            || !TryGetTrack(out double trackTop, out double trackHeight))
        {
            return;
        }

        int textLength = textView.Document.TextLength;
        // Ticks are 6 wide and sit 3 units inside the left edge of the scrollbar strip at the
        // right side of this element.
        double x = ActualWidth - ScrollBarWidth + 3;
        double previousY = double.NaN;

        for (int i = 0; i < _matches.Count; i++)
        {
            // Stopping at the first out-of-range match assumes the matches are sorted by ascending
            // offset.
            if (_matches[i].Offset > textLength)
            {
                break;
            }

            double y = GetY(textView, _matches[i].Offset, documentHeight, trackTop, trackHeight);
            // previousY starts as NaN, and any comparison with NaN is false, so the first tick is
            // always drawn. Later ticks within 2 units of the last drawn tick are dropped.
            if (Math.Abs(y - previousY) < 2)
            {
                continue;
            }

            previousY = y;
            drawingContext.DrawRectangle(MatchBrush, null, new Rect(x, y - 1, 6, 3));
        }

        // The current mark is drawn after all other ticks and is larger (10×5), so it stays
        // visible even when its own tick was dropped.
        if (_currentIndex >= 0 && _currentIndex < _matches.Count && _matches[_currentIndex].Offset <= textLength)
        {
            double y = GetY(textView, _matches[_currentIndex].Offset, documentHeight, trackTop, trackHeight);
            drawingContext.DrawRectangle(CurrentBrush, null, new Rect(x - 2, y - 2, 10, 5));
        }
    }

    /// <summary>指定オフセットのスクロールバー上の高さを求めます。</summary>
    /// <param name="textView">行の位置を測るビューです。</param>
    /// <param name="offset">文書全体でのオフセットです。</param>
    /// <param name="documentHeight">文書全体の高さです。</param>
    /// <param name="trackTop">スクロールバー上の帯の上端の位置です。</param>
    /// <param name="trackHeight">スクロールバー上の帯の高さです。</param>
    /// <returns>スクロールバー上の高さです。</returns>
    private static double GetY(TextView textView, int offset, double documentHeight, double trackTop, double trackHeight)
    {
        // The position is based on the top of the line containing the offset, not the exact
        // character. For example, a line top of 500 in a document 2000 high gives 0.25, and on a
        // track with top 12 and height 364 that becomes 12 + 91 = 103. The fraction is clamped to
        // the range 0 to 1.
        int lineNumber = textView.Document.GetLineByOffset(offset).LineNumber;
        double lineTop = textView.GetVisualTopByDocumentLine(lineNumber);
        double fraction = Math.Min(1, Math.Max(0, lineTop / documentHeight));
        return trackTop + fraction * trackHeight;
    }
}
