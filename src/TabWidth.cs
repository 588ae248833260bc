namespace IxviNor;

/// <summary>
/// Limits and default for the tab width setting. Clamp keeps values entered
/// by hand within range.
/// </summary>
public static class TabWidth
{
    public const int MinWidth = 80;
    public const int MaxWidth = 400;
    public const int DefaultWidth = 160;

    /// <summary>
    /// Example: 50 becomes 80 and 500 becomes 400.
    /// </summary>
    public static int Clamp(int width) => Math.Clamp(width, MinWidth, MaxWidth);
}
