/*
 * Collects the outcome of one folder-wide replace: counts, files written, files skipped with
 * reasons, and cancel or error state.
 */
using System.Collections.Generic;

namespace IxviNor;

/// <summary>
/// フォルダ内を置換した結果の概要
/// </summary>
internal sealed class ReplaceSummary
{
    public int ReplacedCount { get; set; }

    public List<string> ReplacedFiles { get; } = new();

    /// <summary>未保存の変更があるファイルなど、置換しなかったファイル</summary>
    public List<string> Skipped { get; } = new();

    public bool IsCanceled { get; set; }

    public string? ErrorMessage { get; set; }
}
