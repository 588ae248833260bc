/*
 * Defines two fixed screen colour schemes, light and dark, as immutable objects built once and
 * shared. Each brush in them comes from BrushHelper.Create, which parses a hex colour string and
 * freezes the brush before it is stored. FromName picks between the two schemes by name. IsDark
 * and Palette carry the matching Markdown colours for each scheme.
 */
using System.Windows;
using System.Windows.Media;

namespace IxviNor;

/// <summary>画面の配色(ライト / ダーク)。</summary>
public sealed class AppTheme
{
    /// <summary>
    /// These initializers only apply to an AppTheme built elsewhere without setting them; Light and
    /// Dark below set every property explicitly, so changing a default here does not change either
    /// shipped theme.
    /// </summary>
    public string Name { get; init; } = "Light";
    public bool IsDark { get; init; }
    public Brush EditorBackground { get; init; } = Brushes.White;
    public Brush Foreground { get; init; } = Brushes.Black;
    public Brush LineNumber { get; init; } = Brushes.Gray;
    public Brush Selection { get; init; } = Brushes.LightBlue;
    public Brush SidebarBackground { get; init; } = Brushes.WhiteSmoke;
    public Brush TabBarBackground { get; init; } = Brushes.WhiteSmoke;
    public Brush GroupBarBackground { get; init; } = Brushes.Gainsboro;
    public Brush Border { get; init; } = Brushes.LightGray;
    public Brush MenuBackground { get; init; } = Brushes.WhiteSmoke;
    public Brush PopupBackground { get; init; } = Brushes.White;
    public Brush HoverBackground { get; init; } = Brushes.Gainsboro;
    public Brush ScrollThumb { get; init; } = Brushes.Gray;
    public Brush ScrollThumbHover { get; init; } = Brushes.DimGray;
    public Brush ScrollArrow { get; init; } = Brushes.Gray;
    public Brush ScrollArrowHover { get; init; } = Brushes.DimGray;
    public Brush StatusBarBackground { get; init; } = Brushes.WhiteSmoke;
    public Brush DisabledForeground { get; init; } = Brushes.Gray;
    public Brush MissingForeground { get; init; } = Brushes.Red;
    /// <summary>
    /// Palette is set per theme next to IsDark so the Markdown colours stay in step with the editor
    /// background they are drawn on.
    /// </summary>
    public MarkdownPalette Palette { get; init; } = MarkdownPalette.Light;

    /// <summary>
    /// A static get-only property with an initializer, so it is built once at type initialization
    /// and the same instance is returned every time; properties are init-only, so it cannot be
    /// changed afterwards.
    /// </summary>
    public static AppTheme Light { get; } = new AppTheme
    {
        Name = "Light",
        IsDark = false,
        EditorBackground = BrushHelper.Create("#FFFFFF"),
        Foreground = BrushHelper.Create("#1F1F1F"),
        LineNumber = BrushHelper.Create("#237893"),
        Selection = BrushHelper.Create("#ADD6FF"),
        SidebarBackground = BrushHelper.Create("#F3F3F3"),
        TabBarBackground = BrushHelper.Create("#F3F3F3"),
        GroupBarBackground = BrushHelper.Create("#E4E4E4"),
        Border = BrushHelper.Create("#CCCCCC"),
        MenuBackground = BrushHelper.Create("#F3F3F3"),
        PopupBackground = BrushHelper.Create("#FFFFFF"),
        HoverBackground = BrushHelper.Create("#E5E5E5"),
        ScrollThumb = BrushHelper.Create("#C1C1C1"),
        ScrollThumbHover = BrushHelper.Create("#A0A0A0"),
        ScrollArrow = BrushHelper.Create("#A0A0A0"),
        ScrollArrowHover = BrushHelper.Create("#606060"),
        StatusBarBackground = BrushHelper.Create("#F3F3F3"),
        DisabledForeground = BrushHelper.Create("#A0A0A0"),
        MissingForeground = BrushHelper.Create("#C42B1C"),
        Palette = MarkdownPalette.Light,
    };

    /// <summary>
    /// Same shape as Light, one instance shared for the life of the process; when a brush is added
    /// to the class, both this block and Light need a value or the light default above leaks into
    /// the dark theme.
    /// </summary>
    public static AppTheme Dark { get; } = new AppTheme
    {
        Name = "Dark",
        IsDark = true,
        EditorBackground = BrushHelper.Create("#1E1E1E"),
        Foreground = BrushHelper.Create("#D4D4D4"),
        LineNumber = BrushHelper.Create("#858585"),
        Selection = BrushHelper.Create("#264F78"),
        SidebarBackground = BrushHelper.Create("#252526"),
        TabBarBackground = BrushHelper.Create("#252526"),
        GroupBarBackground = BrushHelper.Create("#333333"),
        Border = BrushHelper.Create("#3C3C3C"),
        MenuBackground = BrushHelper.Create("#181818"),
        PopupBackground = BrushHelper.Create("#1F1F1F"),
        HoverBackground = BrushHelper.Create("#3A3D41"),
        ScrollThumb = BrushHelper.Create("#424242"),
        ScrollThumbHover = BrushHelper.Create("#5A5A5A"),
        ScrollArrow = BrushHelper.Create("#5A5A5A"),
        ScrollArrowHover = BrushHelper.Create("#8C8C8C"),
        StatusBarBackground = BrushHelper.Create("#181818"),
        DisabledForeground = BrushHelper.Create("#6E6E6E"),
        MissingForeground = BrushHelper.Create("#F48771"),
        Palette = MarkdownPalette.Dark,
    };

    /// <summary>名前が "Dark"(大文字小文字を区別しない)ならダーク、それ以外はライト。</summary>
    public static AppTheme FromName(string? name) =>
        string.Equals(name, "Dark", StringComparison.OrdinalIgnoreCase) ? Dark : Light;
}

/// <summary>
/// Turns colour strings into shared brushes that can be handed to any number of controls.
/// </summary>
public static class BrushHelper
{
    /// <summary>色の文字列から固定(Freeze)したブラシを作る。</summary>
    public static Brush Create(string hex)
    {
        // ColorConverter.ConvertFromString returns an object, so the cast unboxes a Color; a
        // string it cannot parse throws, which here would fail static initialization of AppTheme.
        SolidColorBrush brush = new((Color)ColorConverter.ConvertFromString(hex));
        // A frozen brush is read-only and can be used from any thread, which lets the static theme
        // instances be shared between windows and controls without copying.
        brush.Freeze();
        return brush;
    }
}
