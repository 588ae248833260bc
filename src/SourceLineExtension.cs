/*
 * Markdig extension that writes each block's 1-based source line as a data-line attribute once
 * parsing ends. The render-time Setup has nothing to register.
 */
using System.Globalization;
using Markdig;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using Markdig.Syntax;

namespace IxviNor;

/// <summary>
/// 各ブロックの HTML に元の行番号(1 始まり)を <c>data-line="N"</c> として書く Markdig の拡張。
/// プレビューのスクロール同期が使い、HTML の書き出しでは取り除く。
/// </summary>
public sealed class SourceLineExtension : IMarkdownExtension
{
    public void Setup(MarkdownPipelineBuilder pipeline)
    {
        // Removing the handler first avoids a double hook when Setup runs twice on one builder.
        pipeline.DocumentProcessed -= AddSourceLines;
        pipeline.DocumentProcessed += AddSourceLines;
    }

    public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
    {
    }

    private static void AddSourceLines(MarkdownDocument document)
    {
        foreach (Block block in document.Descendants<Block>())
        {
            // Block.Line is 0-based, so a block on the first line gets "1". A data-line that is
            // already set is kept.
            block.GetAttributes().AddPropertyIfNotExist("data-line", (block.Line + 1).ToString(CultureInfo.InvariantCulture));
        }
    }
}
