/*
 * Carries file and match counts plus cancel, truncation and error state from one folder search.
 */
namespace IxviNor;

/// <summary>
/// フォルダ内を検索した結果の概要
/// </summary>
internal sealed class GrepSummary
{
    public int FileCount { get; set; }

    public int MatchCount { get; set; }

    public bool IsCanceled { get; set; }

    public bool IsTruncated { get; set; }

    public string? ErrorMessage { get; set; }
}
