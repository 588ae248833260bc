/*
 * Lays the find panel and the match ruler over the editor as the two visual children of one
 * adorner. Measure gives the ruler the whole editor size and gives the panel the width minus a
 * right margin. Arrange stretches the ruler over the editor and puts the panel at the top right,
 * just left of that margin. Release empties the children so the same panel and ruler can be
 * attached to another adorner.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;

namespace IxviNor;

/// <summary>
/// 編集コントロールの上に検索パネル(右上)と一致箇所の目盛り(右端)を重ねて表示する装飾です。
/// </summary>
internal sealed class FindReplaceAdorner : Adorner
{
    /// <summary>
    /// Width kept free at the right edge. The panel is never arranged over it.
    /// </summary>
    private const double PanelRightMargin = 20;

    private readonly VisualCollection _children;
    private readonly FindReplacePanel _panel;
    private readonly MatchRuler _ruler;

    /// <summary>検索パネルと目盛りを編集コントロールに重ねる装飾を初期化します。</summary>
    /// <param name="editor">装飾する編集コントロールです。</param>
    /// <param name="panel">右上に表示する検索パネルです。</param>
    /// <param name="ruler">右端に表示する目盛りです。</param>
    public FindReplaceAdorner(TextEditor editor, FindReplacePanel panel, MatchRuler ruler)
        : base(editor)
    {
        _panel = panel;
        _ruler = ruler;
        // The ruler is added first, so the panel is drawn above it.
        _children = new VisualCollection(this) { ruler, panel };
    }

    /// <inheritdoc />
    protected override int VisualChildrenCount => _children.Count;

    /// <inheritdoc />
    protected override Visual GetVisualChild(int index) => _children[index];

    /// <summary>検索パネルと目盛りを手放し、次に別の装飾へ載せられるようにします。</summary>
    public void Release()
    {
        _children.Clear();
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size constraint)
    {
        Size size = AdornedElement.RenderSize;
        _ruler.Measure(size);
        // The width is clamped at zero so a very narrow editor never produces a negative width,
        // which Size does not accept.
        _panel.Measure(new Size(Math.Max(0, size.Width - PanelRightMargin), size.Height));
        return size;
    }

    /// <summary>目盛りを編集コントロール全体に、検索パネルを縦スクロールバーの左の右上に配置します。</summary>
    /// <param name="finalSize">配置に使える大きさです。</param>
    /// <returns>実際の大きさです。</returns>
    protected override Size ArrangeOverride(Size finalSize)
    {
        _ruler.Arrange(new Rect(finalSize));
        Size panelSize = _panel.DesiredSize;
        // For example, an editor 800 wide with a panel 300 wide gives left = 800 − 300 − 20 = 480.
        // It falls back to 0 when the panel does not fit.
        double left = Math.Max(0, finalSize.Width - panelSize.Width - PanelRightMargin);
        _panel.Arrange(new Rect(left, 0, panelSize.Width, panelSize.Height));
        return finalSize;
    }
}
