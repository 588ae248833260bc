/*
 * Builds and maintains each group's explorer tree. A folder item starts with a placeholder child
 * so it shows an expand arrow, and its real contents are listed only on first expansion, tracked
 * by FileNodeInfo.IsLoaded. BuildExplorerTree recreates the tree from the root and reopens a given
 * set of expanded paths. RefreshExplorerKeeping wraps it to also keep scroll position, selection
 * and focus. CheckExplorerChanges calls that when a loaded folder no longer matches the disk.
 * Unreadable folders list as empty, and a missing root is reported and removed from the recent
 * folders.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace IxviNor;

/// <summary>
/// エクスプローラ（フォルダのツリー、最近使ったフォルダ）の処理。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// 未読み込みのフォルダに置く仮の子項目（展開の矢印を出すため）。
    /// </summary>
    private const string ExplorerPlaceholder = "…";

    /// <summary>
    /// グループ用のエクスプローラのツリーを作る。
    /// </summary>
    private TreeView CreateExplorerTree()
    {
        var tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent
        };
        // A resource reference, unlike a fixed brush, follows the theme brush whenever the
        // resource is replaced.
        tree.SetResourceReference(Control.ForegroundProperty, "ThemeForegroundBrush");
        tree.PreviewMouseRightButtonDown += ExplorerTree_PreviewMouseRightButtonDown;
        tree.PreviewMouseLeftButtonDown += ExplorerTree_PreviewMouseLeftButtonDown;
        tree.MouseDoubleClick += ExplorerTree_MouseDoubleClick;
        tree.KeyDown += ExplorerTree_KeyDown;
        tree.SelectedItemChanged += (sender, e) => UpdateExplorerFileMenu();
        // Expanded is a routed event raised by each TreeViewItem, so one handler on the tree sees
        // expansions at any depth.
        tree.AddHandler(TreeViewItem.ExpandedEvent, new RoutedEventHandler(ExplorerTree_Expanded));
        ApplyExplorerSelectionBrushes(tree);
        return tree;
    }

    /// <summary>
    /// フォルダを開く。グループのルートにしてツリーを作り、最近使ったフォルダに加える。
    /// フォルダが無いときは知らせて、最近使ったフォルダから外す（グループはそのまま）。
    /// </summary>
    private void LoadExplorerRoot(TabGroup group, string folder, IEnumerable<string>? expandedFolders = null)
    {
        if (!Directory.Exists(folder))
        {
            // A missing folder leaves the group's root, name and tree untouched.
            ReportMissingFolder(folder);
            return;
        }

        group.RootFolder = folder;
        // A name the user has set is kept. Otherwise the group takes the folder's display name.
        if (!group.IsNameCustom)
        {
            group.Name = GetFolderDisplayName(folder);
        }
        BuildExplorerTree(group, folder, expandedFolders);

        RecentItems.Add(_recentFolders, folder, _recentLimit);
        if (group == ActiveGroup)
        {
            // UpdateExplorerHeader also rebuilds the recent-folder panel, so both branches refresh
            // the panel with the newly added folder.
            UpdateExplorerHeader();
        }
        else
        {
            RefreshRecentFolderPanel();
        }
    }

    /// <summary>
    /// 開閉状態（指定が無ければ今の状態）を保ったままツリーを作り直し、指定のパスを選んで見える位置に出す。
    /// </summary>
    private void RefreshExplorerKeeping(TabGroup group, string? selectPath, IEnumerable<string>? expandedFolders = null)
    {
        if (group.RootFolder is not { } root)
        {
            return;
        }
        if (!Directory.Exists(root))
        {
            ReportMissingFolder(root);
            return;
        }

        var tree = group.ExplorerTree;
        // The expanded paths are copied before the rebuild, because BuildExplorerTree clears every
        // item they come from.
        var expanded = (expandedFolders ?? CollectExpandedFolders(group)).ToList();
        // Focus and scroll offset are also read before the rebuild, while the old items still
        // exist.
        var hadFocus = tree.IsKeyboardFocusWithin;
        var scrollViewer = FindScrollViewer(tree);
        var offset = scrollViewer?.VerticalOffset ?? 0;

        BuildExplorerTree(group, root, expanded);

        var selected = selectPath != null ? FindExplorerItem(tree, selectPath) : null;
        if (selected != null)
        {
            selected.IsSelected = true;
        }
        if (scrollViewer != null)
        {
            // Laying out the rebuilt items first lets the old offset be restored. BringIntoView
            // then scrolls further only if the selection is still off screen.
            tree.UpdateLayout();
            scrollViewer.ScrollToVerticalOffset(offset);
            selected?.BringIntoView();
        }
        if (hadFocus)
        {
            if (selected != null)
            {
                selected.Focus();
            }
            else
            {
                tree.Focus();
            }
        }
    }

    /// <summary>
    /// 開いているフォルダ（ルートを含む）のパスを集める。
    /// </summary>
    private List<string> CollectExpandedFolders(TabGroup group)
    {
        var result = new List<string>();
        CollectExpandedFolders(group.ExplorerTree.Items, result);
        return result;
    }

    private static void CollectExpandedFolders(ItemCollection items, List<string> result)
    {
        foreach (var item in items.OfType<TreeViewItem>())
        {
            // Only expanded folders are descended into, so an expanded folder inside a collapsed
            // one is not recorded.
            if (item.IsExpanded && item.Tag is FileNodeInfo { IsDirectory: true } info)
            {
                result.Add(info.Path);
                CollectExpandedFolders(item.Items, result);
            }
        }
    }

    /// <summary>
    /// 読み込み済みのフォルダの中身がディスク上で変わっていたら、そのグループのツリーを作り直す。
    /// </summary>
    private void CheckExplorerChanges()
    {
        foreach (var group in _groups)
        {
            // ルートごと消えたときは、更新（F5）まで今のツリーを残す
            if (group.RootFolder is not { } root || !Directory.Exists(root))
            {
                continue;
            }
            // The first item is always the root built by BuildExplorerTree.
            if (group.ExplorerTree.Items.OfType<TreeViewItem>().FirstOrDefault() is { } rootItem
                && HasExplorerChanges(rootItem))
            {
                RefreshExplorerKeeping(group, GetSelectedExplorerPath(group));
            }
        }
    }

    /// <summary>
    /// 読み込み済みのフォルダ（とその下）の項目が、今のディスクの内容と違うか。
    /// </summary>
    private static bool HasExplorerChanges(TreeViewItem item)
    {
        // Files and folders that were never loaded count as unchanged, so unopened parts of the
        // tree are never read from disk.
        if (item.Tag is not FileNodeInfo { IsDirectory: true, IsLoaded: true } info)
        {
            return false;
        }

        var children = item.Items.OfType<TreeViewItem>().ToList();
        var entries = ListExplorerEntries(info.Path);
        // Children are compared by index against the same sorted listing used when loading. An
        // added, removed or renamed entry shows up as a count or position difference.
        if (children.Count != entries.Count)
        {
            return true;
        }
        for (var i = 0; i < entries.Count; i++)
        {
            // Paths are compared ordinally here, so a rename that only changes letter case also
            // counts as a change.
            if (children[i].Tag is not FileNodeInfo child
                || child.IsDirectory != entries[i].IsDirectory
                || !string.Equals(child.Path, entries[i].Path, StringComparison.Ordinal))
            {
                return true;
            }
        }
        // Recurses into every child. Children that are files or unloaded folders return false
        // immediately.
        return children.Any(HasExplorerChanges);
    }

    /// <summary>
    /// エクスプローラの見出しと、フォルダが無いときの「最近使ったフォルダ」の表示を切り替える。
    /// </summary>
    private void UpdateExplorerHeader()
    {
        var folder = ActiveGroup?.RootFolder;
        ExplorerHeaderText.Text = folder != null ? GetFolderDisplayName(folder) : "エクスプローラ";
        ExplorerHeaderText.ToolTip = folder;
        // The recent-folder panel and the tree host are shown exclusively: the panel when no root
        // is open, the tree otherwise.
        RecentFolderPanel.Visibility = folder == null ? Visibility.Visible : Visibility.Collapsed;
        ExplorerHost.Visibility = folder == null ? Visibility.Collapsed : Visibility.Visible;
        RefreshRecentFolderPanel();
    }

    /// <summary>
    /// 最近使ったフォルダのボタンを並べ直す。
    /// </summary>
    private void RefreshRecentFolderPanel()
    {
        RecentFolderList.Children.Clear();
        if (_recentFolders.Count == 0)
        {
            var none = new TextBlock { Text = "(なし)" };
            none.SetResourceReference(TextBlock.ForegroundProperty, "ThemeDisabledForegroundBrush");
            RecentFolderList.Children.Add(none);
            return;
        }

        foreach (var folder in _recentFolders)
        {
            // 名前の「_」がアクセスキーにならないよう、文字は TextBlock で出す
            var button = new Button
            {
                Style = (Style)FindResource("ChromeButtonStyle"),
                Content = new TextBlock { Text = GetFolderDisplayName(folder) },
                ToolTip = folder,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(3, 1, 3, 1)
            };
            // Each button captures its own folder and loads it into whichever group is active when
            // it is clicked.
            button.Click += (sender, e) =>
            {
                if (ActiveGroup is { } group)
                {
                    LoadExplorerRoot(group, folder);
                }
            };
            RecentFolderList.Children.Add(button);
        }
    }

    /// <summary>
    /// ファイル操作の失敗を知らせる。
    /// </summary>
    private void ShowFileOperationError(Exception ex)
    {
        MessageBox.Show(this, ex.Message, "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// ツリーの選択色と文字色をテーマに合わせる（項目の既定のスタイルはシステム色を使うため）。
    /// </summary>
    private void ApplyExplorerSelectionBrushes(TreeView tree)
    {
        // These keys override the system colors only inside this tree's resources.
        tree.Resources[SystemColors.HighlightBrushKey] = _theme.Selection;
        tree.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = _theme.Selection;
        tree.Resources[SystemColors.HighlightTextBrushKey] = _theme.Foreground;
        tree.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = _theme.Foreground;
        tree.Resources[SystemColors.ControlTextBrushKey] = _theme.Foreground;
    }

    private void OpenFolderCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var group = ActiveGroup;
        if (group == null)
        {
            return;
        }
        var folder = FolderPicker.Pick(this, "フォルダを開く", group.RootFolder ?? string.Empty);
        // A null result leaves the group unchanged.
        if (folder == null)
        {
            return;
        }

        LoadExplorerRoot(group, folder);
        // Opening a folder always makes the explorer visible, even if it was hidden.
        group.IsExplorerVisible = true;
        ApplySidebarLayout(true);
    }

    private void ToggleExplorerCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        ToggleExplorer();
    }

    private void ExplorerActivityButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleExplorer();
    }

    /// <summary>
    /// アクティブなグループのエクスプローラの表示を切り替える。
    /// </summary>
    private void ToggleExplorer()
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }
        group.IsExplorerVisible = !group.IsExplorerVisible;
        ApplySidebarLayout(true);
    }

    private void RefreshExplorerCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveGroup is { RootFolder: not null } group)
        {
            RefreshExplorerKeeping(group, GetSelectedExplorerPath(group));
        }
    }

    private void ExplorerMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        UpdateExplorerFileMenu();
    }

    // --- ツリーの項目 ---

    /// <summary>
    /// ルートの項目を作り直す。開いていたフォルダは開き直す（指定が無ければルートだけ開く）。
    /// </summary>
    private static void BuildExplorerTree(TabGroup group, string folder, IEnumerable<string>? expandedFolders)
    {
        var tree = group.ExplorerTree;
        // Clearing discards every loaded item. Contents are listed again from disk as folders are
        // expanded.
        tree.Items.Clear();
        var root = CreateExplorerItem(new FileNodeInfo(folder, true), GetFolderDisplayName(folder));
        tree.Items.Add(root);

        // A null set means only the root is expanded. A given set is matched case-insensitively.
        var expanded = expandedFolders == null
            ? null
            : new HashSet<string>(expandedFolders, StringComparer.OrdinalIgnoreCase);
        // If a set is given but does not contain the root, the root stays collapsed and none of
        // the listed folders are reopened.
        if (expanded == null || expanded.Contains(folder))
        {
            ExpandExplorerItem(root);
            if (expanded != null)
            {
                RestoreExpandedFolders(root, expanded);
            }
        }
    }

    private static void RestoreExpandedFolders(TreeViewItem item, HashSet<string> expanded)
    {
        foreach (var child in item.Items.OfType<TreeViewItem>())
        {
            // Only children of folders that were just reopened are visited, so a listed path under
            // an unlisted folder stays closed.
            if (child.Tag is FileNodeInfo { IsDirectory: true } info && expanded.Contains(info.Path))
            {
                ExpandExplorerItem(child);
                RestoreExpandedFolders(child, expanded);
            }
        }
    }

    private static TreeViewItem CreateExplorerItem(FileNodeInfo info, string name)
    {
        var item = new TreeViewItem
        {
            Tag = info,
            Header = (info.IsDirectory ? "📁 " : "📄 ") + name
        };
        if (info.IsDirectory)
        {
            // The placeholder only makes the expand arrow appear. LoadExplorerChildren removes it.
            item.Items.Add(ExplorerPlaceholder);
        }
        return item;
    }

    private static void ExpandExplorerItem(TreeViewItem item)
    {
        // Children are loaded before IsExpanded is set. Any Expanded event that follows finds
        // IsLoaded already true and does nothing.
        LoadExplorerChildren(item);
        item.IsExpanded = true;
    }

    /// <summary>
    /// フォルダの項目を初めて開いたときに中身を読み込む。
    /// </summary>
    private static void LoadExplorerChildren(TreeViewItem item)
    {
        if (item.Tag is not FileNodeInfo { IsDirectory: true, IsLoaded: false } info)
        {
            return;
        }
        // Marked loaded before listing, so a folder that could not be read stays empty until the
        // tree is rebuilt.
        info.IsLoaded = true;
        item.Items.Clear();
        foreach (var entry in ListExplorerEntries(info.Path))
        {
            item.Items.Add(CreateExplorerItem(entry, Path.GetFileName(entry.Path)));
        }
    }

    /// <summary>
    /// フォルダ内の表示する項目。「.」で始まらないフォルダ、対象の種類のファイルの順に、それぞれ名前順。
    /// 読めないフォルダは空とみなす。
    /// </summary>
    private static List<FileNodeInfo> ListExplorerEntries(string folder)
    {
        try
        {
            var folders = Directory.GetDirectories(folder)
                .Where(p => !Path.GetFileName(p).StartsWith('.'))
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .Select(p => new FileNodeInfo(p, true));
            var files = Directory.GetFiles(folder)
                .Where(FileTypes.IsTarget)
                .OrderBy(p => Path.GetFileName(p), StringComparer.OrdinalIgnoreCase)
                .Select(p => new FileNodeInfo(p, false));
            // Folders come first, then files, each group sorted by name ignoring case.
            return folders.Concat(files).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// パスの項目を、親フォルダを開きながら探す。
    /// </summary>
    private static TreeViewItem? FindExplorerItem(TreeView tree, string path)
    {
        // Walks down from the root, expanding each ancestor on the way, so the target item exists
        // by the time it is reached.
        var item = tree.Items.OfType<TreeViewItem>().FirstOrDefault();
        while (item?.Tag is FileNodeInfo info)
        {
            if (string.Equals(info.Path, path, StringComparison.OrdinalIgnoreCase))
            {
                return item;
            }
            // Stops with null when the current item is a file or IsSameOrInside says the path is
            // not within it.
            if (!info.IsDirectory || !IsSameOrInside(path, info.Path))
            {
                return null;
            }
            ExpandExplorerItem(item);
            // If no child leads toward the path, for example because the target is filtered out of
            // the listing, the item becomes null and the loop ends.
            item = item.Items.OfType<TreeViewItem>()
                .FirstOrDefault(c => c.Tag is FileNodeInfo child && IsSameOrInside(path, child.Path));
        }
        return null;
    }

    private static string? GetSelectedExplorerPath(TabGroup group) =>
        (group.ExplorerTree.SelectedItem as TreeViewItem)?.Tag is FileNodeInfo info ? info.Path : null;

    /// <summary>
    /// フォルダの表示名。ドライブのルートのように名前が無いときはパスそのもの。
    /// </summary>
    private static string GetFolderDisplayName(string folder)
    {
        // "C:\Docs\" gives "Docs". "C:\" trims to "C:", whose file name is empty, so the full
        // "C:\" is returned.
        var name = Path.GetFileName(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return name.Length > 0 ? name : folder;
    }

    /// <summary>
    /// フォルダが見つからないことを知らせ、最近使ったフォルダから外す。
    /// </summary>
    private void ReportMissingFolder(string folder)
    {
        MessageBox.Show(this, "フォルダが見つかりません: " + folder, "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        // The panel is rebuilt right away so the removed folder disappears.
        RecentItems.Remove(_recentFolders, folder);
        RefreshRecentFolderPanel();
    }

    // --- ツリーの操作 ---

    private void ExplorerTree_Expanded(object sender, RoutedEventArgs e)
    {
        // OriginalSource is the item actually being expanded, which may be nested anywhere in the
        // tree.
        if (e.OriginalSource is TreeViewItem item)
        {
            LoadExplorerChildren(item);
        }
    }

    private void ExplorerTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        var source = e.OriginalSource as DependencyObject;
        // Climbs from the clicked element to its TreeViewItem. It uses the visual parent for
        // visuals and the logical parent for other elements, such as text content.
        while (source is not null and not TreeViewItem)
        {
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        // Double-clicks on folders are left unhandled so the default expand and collapse still
        // happens.
        if (source is TreeViewItem { Tag: FileNodeInfo { IsDirectory: false } info })
        {
            OpenFile(info.Path);
            e.Handled = true;
        }
    }

    private void ExplorerTree_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter opens only files. On a folder it is not handled.
                if (sender is TreeView { SelectedItem: TreeViewItem { Tag: FileNodeInfo { IsDirectory: false } info } })
                {
                    OpenFile(info.Path);
                    e.Handled = true;
                }
                break;
            case Key.F2:
                RenameExplorerTarget();
                // F2 and Delete are always marked handled, whatever the selection.
                e.Handled = true;
                break;
            case Key.Delete:
                DeleteExplorerTarget();
                e.Handled = true;
                break;
        }
    }
}
