using System.Windows.Controls;

namespace IxviNor;

/// <summary>エクスプローラの操作の対象。ツリーの行、その項目と、ルートフォルダの行か。</summary>
internal sealed record ExplorerTarget(TreeViewItem Item, FileNodeInfo Info, bool IsRoot);
