namespace IxviNor;

/// <summary>
/// What Save does to Markdown on its way out.
/// </summary>
public sealed class SaveFormatOptions
{
    public bool TrimTrailingWhitespace { get; set; } = true;

    public bool EnsureFinalNewline { get; set; } = true;

    public bool CollapseBlankLines { get; set; } = true;

    public bool SurroundBlocksWithBlankLines { get; set; } = true;

    public bool UnifyLineEndings { get; set; } = true;

    /// <summary>
    /// All options default to true. This is false only when every one has been switched off.
    /// </summary>
    public bool AnyEnabled =>
        TrimTrailingWhitespace || EnsureFinalNewline || CollapseBlankLines
        || SurroundBlocksWithBlankLines || UnifyLineEndings;
}
