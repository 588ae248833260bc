/*
 * Brush sets for coloring Markdown elements in the editor, one instance per theme. The properties
 * are init-only, so a palette is fixed once it is built. Light and Dark each set all thirteen
 * brushes from hex strings through BrushHelper.Create, so the property defaults apply only to a
 * palette built with some properties left unset.
 */
using System.Windows.Media;

namespace IxviNor;

/// <summary>編集欄で Markdown の要素に付ける色(ライト / ダーク)。</summary>
public sealed class MarkdownPalette
{
    /// <summary>
    /// These predefined Brushes values fill any property an object initializer omits.
    /// </summary>
    public Brush Code { get; init; } = Brushes.Brown;
    public Brush Heading { get; init; } = Brushes.Navy;
    public Brush Rule { get; init; } = Brushes.Gray;
    public Brush Quote { get; init; } = Brushes.DarkGreen;
    public Brush Table { get; init; } = Brushes.Gray;
    public Brush HtmlTag { get; init; } = Brushes.Maroon;
    public Brush Comment { get; init; } = Brushes.Green;
    public Brush LinkUrl { get; init; } = Brushes.Blue;
    public Brush Strike { get; init; } = Brushes.Gray;
    public Brush Bold { get; init; } = Brushes.Black;
    public Brush String { get; init; } = Brushes.Brown;
    public Brush LinkText { get; init; } = Brushes.Teal;
    public Brush ListMarker { get; init; } = Brushes.DarkOrange;

    /// <summary>
    /// Built once by the static initializer, so every caller shares the same instance and brushes.
    /// </summary>
    public static MarkdownPalette Light { get; } = new MarkdownPalette
    {
        Code = BrushHelper.Create("#A31515"),
        Heading = BrushHelper.Create("#0451A5"),
        Rule = BrushHelper.Create("#8E8E8E"),
        Quote = BrushHelper.Create("#098658"),
        Table = BrushHelper.Create("#795E26"),
        HtmlTag = BrushHelper.Create("#800000"),
        Comment = BrushHelper.Create("#008000"),
        LinkUrl = BrushHelper.Create("#0070C1"),
        Strike = BrushHelper.Create("#8E8E8E"),
        Bold = BrushHelper.Create("#1F1F1F"),
        String = BrushHelper.Create("#A31515"),
        LinkText = BrushHelper.Create("#267F99"),
        ListMarker = BrushHelper.Create("#AF00DB"),
    };

    /// <summary>
    /// Sets the same thirteen properties as Light, so switching palettes replaces every color.
    /// </summary>
    public static MarkdownPalette Dark { get; } = new MarkdownPalette
    {
        Code = BrushHelper.Create("#CE9178"),
        Heading = BrushHelper.Create("#569CD6"),
        Rule = BrushHelper.Create("#808080"),
        Quote = BrushHelper.Create("#6A9955"),
        Table = BrushHelper.Create("#DCDCAA"),
        HtmlTag = BrushHelper.Create("#808080"),
        Comment = BrushHelper.Create("#6A9955"),
        LinkUrl = BrushHelper.Create("#3794FF"),
        Strike = BrushHelper.Create("#808080"),
        Bold = BrushHelper.Create("#E0E0E0"),
        String = BrushHelper.Create("#CE9178"),
        LinkText = BrushHelper.Create("#4EC9B0"),
        ListMarker = BrushHelper.Create("#C586C0"),
    };
}
