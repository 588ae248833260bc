/*
 * Draws two caret guides on the editor's background layer: a line under the caret's line and a
 * vertical line at the caret's column. The renderer adds itself to the text view's background
 * renderers and invalidates that layer whenever the caret moves or a setting changes. Pens are
 * kept in light/dark pairs, and SetTheme picks which one Draw uses. SetColors replaces pens only
 * with colors that CaretGuideColors can parse, so bad text keeps the previous color.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Rendering;

namespace IxviNor;

/// <summary>
/// キャレットの行に下線を、キャレットの桁に縦線を引いて位置を見やすくする。
/// 色はライト / ダークの組で持ち、<see cref="SetTheme" /> でどちらかを選ぶ。
/// </summary>
internal sealed class CaretGuideRenderer : IBackgroundRenderer
{
    private readonly TextEditor _editor;
    /// <summary>
    /// Index 0 holds the light-theme pen and index 1 the dark-theme pen. Both start gray until
    /// SetColors supplies parsed colors.
    /// </summary>
    private readonly Pen[] _linePens = [CreatePen(Colors.Gray), CreatePen(Colors.Gray)];
    private readonly Pen[] _columnPens = [CreatePen(Colors.Gray), CreatePen(Colors.Gray)];
    private bool _isDark;
    private bool _showLineUnderline = true;
    private bool _showColumnLine = true;

    public CaretGuideRenderer(TextEditor editor)
    {
        _editor = editor;
        _editor.TextArea.TextView.BackgroundRenderers.Add(this);
        // The background layer is redrawn only when it is invalidated, so without this the guides
        // would stay at the old caret position.
        _editor.TextArea.Caret.PositionChanged += (_, _) => Invalidate();
    }

    public KnownLayer Layer => KnownLayer.Background;

    public bool ShowLineUnderline
    {
        get => _showLineUnderline;
        set
        {
            _showLineUnderline = value;
            Invalidate();
        }
    }

    public bool ShowColumnLine
    {
        get => _showColumnLine;
        set
        {
            _showColumnLine = value;
            Invalidate();
        }
    }

    /// <summary>"#AARRGGBB" / "#RRGGBB" の色を設定する。読めない色は変えない。</summary>
    public void SetColors(string lineLight, string lineDark, string columnLight, string columnDark)
    {
        SetPen(_linePens, 0, lineLight);
        SetPen(_linePens, 1, lineDark);
        SetPen(_columnPens, 0, columnLight);
        SetPen(_columnPens, 1, columnDark);
        Invalidate();
    }

    public void SetTheme(bool isDark)
    {
        _isDark = isDark;
        Invalidate();
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // There is nothing to draw when both guides are off or no document is attached.
        if ((!_showLineUnderline && !_showColumnLine) || textView.Document == null)
        {
            return;
        }
        var location = textView.Document.GetLocation(_editor.CaretOffset);
        // GetVisualLine gives null when the caret's line is not currently built, for example when
        // it is scrolled out of view, and drawing is then skipped.
        var visualLine = textView.GetVisualLine(location.Line);
        if (visualLine == null)
        {
            return;
        }
        int index = _isDark ? 1 : 0;
        // VisualTop is in document coordinates. Subtracting the scroll offset converts it to view
        // coordinates.
        double top = visualLine.VisualTop - textView.ScrollOffset.Y;
        if (_showLineUnderline)
        {
            // Flooring and then subtracting 0.5 centers the 1-pixel pen on a whole pixel row so
            // the line stays sharp. For example, a line bottom at 40.7 draws at y 39.5.
            double y = Math.Floor(top + visualLine.Height) - 0.5;
            drawingContext.DrawLine(_linePens[index], new Point(0, y), new Point(textView.ActualWidth, y));
        }
        if (_showColumnLine)
        {
            // This uses the same trick horizontally. Adding 0.5 puts the line in the middle of a
            // pixel column, so a caret x of 12.3 draws at 12.5.
            double x = Math.Floor(textView.GetVisualPosition(new TextViewPosition(location), VisualYPosition.LineTop).X - textView.ScrollOffset.X) + 0.5;
            drawingContext.DrawLine(_columnPens[index], new Point(x, 0), new Point(x, textView.ActualHeight));
        }
    }

    private void Invalidate()
    {
        _editor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
    }

    private static void SetPen(Pen[] pens, int index, string text)
    {
        // Text that does not parse leaves the existing pen in place.
        if (CaretGuideColors.TryParse(text, out Color color))
        {
            pens[index] = CreatePen(color);
        }
    }

    private static Pen CreatePen(Color color)
    {
        Pen pen = new(new SolidColorBrush(color), 1);
        // Freezing makes the pen unmodifiable, which lets WPF render it without tracking changes.
        pen.Freeze();
        return pen;
    }
}

/// <summary>キャレットのガイド線の色の文字列。</summary>
public static class CaretGuideColors
{
    /// <summary>
    /// Accepts only '#' followed by exactly 6 or exactly 8 hex digits, in either case.
    /// </summary>
    private static readonly Regex HexPattern = new("^#(?:[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$");

    /// <summary>"#AARRGGBB" または "#RRGGBB" を色として読む。</summary>
    public static bool TryParse(string? text, out Color color)
    {
        color = default;
        // Null becomes empty, which the pattern rejects. Surrounding whitespace is ignored.
        string value = text?.Trim() ?? string.Empty;
        if (!HexPattern.IsMatch(value))
        {
            return false;
        }
        uint argb = Convert.ToUInt32(value[1..], 16);
        if (value.Length == 7)
        {
            // Six digits carry no alpha, so it is forced to opaque: "#336699" becomes 0xFF336699.
            argb |= 0xFF000000;
        }
        // Each shift takes one byte of the ARGB value. For example, "#80FF0000" gives A 0x80, R
        // 0xFF, G 0 and B 0.
        color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return true;
    }
}
