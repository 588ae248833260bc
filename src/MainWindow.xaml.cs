using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;
using Microsoft.VisualBasic.FileIO;

namespace IxviNor;

public partial class MainWindow : Window
{
    /// <summary>指定したタイトルとファイル名を既定値にした保存ダイアログを開き、選択されたパスを返す。</summary>
    private string? AskExportPath(string title, string filter, string extension)
    {
        var sourcePath = ActiveTab?.FilePath;
        // An unsaved tab has no path, so a fixed default name is used and the initial directory is
        // left empty.
        var baseName = sourcePath is not null ? Path.GetFileNameWithoutExtension(sourcePath) : "無題";
        var dialog = new SaveFileDialog
        {
            Title = title,
            Filter = filter,
            DefaultExt = extension,
            FileName = baseName + extension,
            InitialDirectory = sourcePath is not null ? Path.GetDirectoryName(sourcePath) ?? string.Empty : string.Empty
        };
        // ShowDialog returns bool?; only true counts as a chosen path.
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    private void ExportHtmlMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is null)
        {
            return;
        }

        var htmlPath = AskExportPath(
            "HTML としてエクスポート",
            "HTML ファイル (*.html)|*.html|すべてのファイル (*.*)|*.*",
            ".html");
        if (htmlPath is null)
        {
            return;
        }

        var sourcePath = ActiveTab.FilePath;
        var baseName = sourcePath is not null ? Path.GetFileNameWithoutExtension(sourcePath) : "無題";
        var folder = sourcePath is not null
            ? Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory
            : Environment.CurrentDirectory;
        // The export copy carries no data-line attributes. The pattern removes only those with a
        // leading space and a purely numeric value.
        var html = Regex.Replace(BuildPreviewHtml(), " data-line=\"\\d+\"", string.Empty);
        var body = EmbedImages(html, folder);
        try
        {
            File.WriteAllText(htmlPath, PreviewTemplate.CreateExport(baseName, body), new UTF8Encoding(false));
            StatusText.Text = "HTML をエクスポートしました: " + htmlPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>相対パスで書かれた &lt;img&gt; の参照ファイルを data:URI に置き換える。フォルダ外のファイルは含めない。</summary>
    private static string EmbedImages(string html, string folder) =>
        Regex.Replace(
            html,
            "(?<pre><img\\b[^>]*?\\bsrc=\")(?<src>[^\"]*)(?<post>\")",
            m =>
            {
                // Attribute text is HTML-encoded, so entities such as &amp; are decoded before the
                // path is resolved. When no data URI is produced, the match is returned unchanged.
                var dataUri = TryCreateImageDataUri(WebUtility.HtmlDecode(m.Groups["src"].Value), folder);
                return dataUri is null ? m.Value : m.Groups["pre"].Value + dataUri + m.Groups["post"].Value;
            },
            RegexOptions.IgnoreCase);

    private static string? TryCreateImageDataUri(string src, string folder)
    {
        // Empty, protocol-relative ("//"), fragment-only and scheme-bearing sources are left as
        // they are.
        if (src.Length == 0 || src.StartsWith("//", StringComparison.Ordinal) || src[0] == '#' || SchemePattern.IsMatch(src))
        {
            return null;
        }

        try
        {
            // The query and fragment are cut off before unescaping, so an escaped %3F or %23 stays
            // part of the file name. For example, "a%20b.png?v=2" becomes "a b.png".
            var queryIndex = src.IndexOfAny(['?', '#']);
            var path = Uri.UnescapeDataString(queryIndex < 0 ? src : src[..queryIndex]).Replace('/', Path.DirectorySeparatorChar);
            // A leading "/" becomes a separator above and so counts as rooted. Rooted paths are
            // never embedded.
            if (Path.IsPathRooted(path))
            {
                return null;
            }

            var fullPath = Path.GetFullPath(Path.Combine(folder, path));
            // The image must lie inside the folder. A result of "..", or one starting with "..\",
            // means it is above the folder, and a rooted result means it is on another drive. The
            // separator in the prefix lets a name like "..x.png" through.
            var relative = Path.GetRelativePath(Path.GetFullPath(folder), fullPath);
            if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                Path.IsPathRooted(relative))
            {
                return null;
            }

            var info = new FileInfo(fullPath);
            // Missing files, and files over MaxEmbeddedImageBytes, keep their original src. Base64
            // grows the data by about a third.
            if (!info.Exists || info.Length > MaxEmbeddedImageBytes)
            {
                return null;
            }

            return "data:" + GetContentType(fullPath) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(fullPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or UriFormatException)
        {
            return null;
        }
    }

    private async void ExportPdfMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveTab is null || !_isPreviewReady)
        {
            return;
        }

        var path = AskExportPath(
            "PDF としてエクスポート",
            "PDF ファイル (*.pdf)|*.pdf|すべてのファイル (*.*)|*.*",
            ".pdf");
        if (path is null)
        {
            return;
        }

        StatusText.Text = "PDF を書き出しています…";
        bool success;
        string? error = null;
        // The cover may be null when the preview has no visible area; it is closed with ?. below.
        var cover = ShowPreviewCover();
        var busy = new BusyWindow("PDF を書き出しています…", "しばらくお待ちください。") { Owner = this };
        busy.Show();
        IsEnabled = false;
        try
        {
            // 焼き込み中に見えないよう、アニメーションを止めたライト表示に切り替えてから書き出す。
            var html = JsonSerializer.Serialize(BuildPreviewHtml());
            // The light theme and 16px font apply only to the export. The finally block restores
            // the normal style and content whether or not printing succeeded.
            await Preview.CoreWebView2.ExecuteScriptAsync(
                "window.dorvovioSuppress(1000);" +
                "document.getElementById('content').innerHTML = " + html + ";" +
                "document.documentElement.setAttribute('data-theme', 'light');" +
                "document.documentElement.style.setProperty('--font-size', '16px');");
            await WaitForPreviewImagesAsync();

            var settings = Preview.CoreWebView2.Environment.CreatePrintSettings();
            settings.Orientation = CoreWebView2PrintOrientation.Portrait;
            settings.PageWidth = PdfPageWidthInches;
            settings.PageHeight = PdfPageHeightInches;
            settings.MarginTop = PdfMarginInches;
            settings.MarginBottom = PdfMarginInches;
            settings.MarginLeft = PdfMarginInches;
            settings.MarginRight = PdfMarginInches;
            settings.ShouldPrintBackgrounds = true;
            settings.ShouldPrintHeaderAndFooter = false;

            // PrintToPdfAsync reports failure by returning false rather than throwing. In that
            // case error stays null and the message has no detail.
            success = await Preview.CoreWebView2.PrintToPdfAsync(path, settings);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or COMException or ArgumentException)
        {
            success = false;
            error = ex.Message;
        }
        finally
        {
            // The style is restored before re-rendering, and the 200 ms delay runs before the busy
            // window and cover close. This keeps the re-render hidden behind them.
            await ApplyPreviewStyleAsync();
            await RenderPreviewAsync();
            // 再描画が済んで出る瞬間に画面が揺れないよう、ほんの少し待ってから本物のプレビューを見せる。
            await Task.Delay(200);
            busy.Close();
            cover?.Close();
            // The window is re-enabled before Activate, so focus can return to it.
            IsEnabled = true;
            Activate();
        }

        if (success)
        {
            StatusText.Text = "PDF をエクスポートしました: " + path;
        }
        else
        {
            StatusText.Text = "PDF をエクスポートできませんでした";
            MessageBox.Show(this, "PDF を書き出せませんでした。" + (error is null ? string.Empty : "\n\n" + error),
                "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>PDF 書き出し中のプレビューを覆う、アプリ内の暗幕を表示する。</summary>
    /// <remarks>
    /// Webview2 が独立した窓として描く再塗り替えをウィンドウの合成の外へ追い出し、
    /// PrintToPdfAsync の完了を待つ間もユーザーから見えないようにする。
    /// </remarks>
    private Window? ShowPreviewCover()
    {
        // No cover is shown when the preview is hidden or has zero size.
        if (!Preview.IsVisible || Preview.ActualWidth < 1 || Preview.ActualHeight < 1)
        {
            return null;
        }

        var source = PresentationSource.FromVisual(this);
        if (source?.CompositionTarget is null)
        {
            return null;
        }

        // PointToScreen returns device pixels, but Window.Left and Top take device-independent
        // units. TransformFromDevice converts between them, so at 150% scaling a screen point of
        // (300, 150) becomes (200, 100).
        var topLeft = source.CompositionTarget.TransformFromDevice.Transform(Preview.PointToScreen(new Point(0, 0)));
        var cover = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = topLeft.X,
            Top = topLeft.Y
        };
        cover.Width = Preview.ActualWidth;
        cover.Height = Preview.ActualHeight;
        cover.Background = _theme.EditorBackground;
        cover.Show();
        return cover;
    }

    /// <summary>プレビュー内の画像の読み込み完了を待つ。</summary>
    private async Task WaitForPreviewImagesAsync()
    {
        // The wait gives up after 30 tries at 100 ms, about 3 seconds, and the PDF is printed
        // anyway, possibly without slow images.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            var loaded = await Preview.CoreWebView2.ExecuteScriptAsync(
                "Array.prototype.every.call(document.images, function (i) { return i.complete; })");
            // ExecuteScriptAsync returns the result as JSON, so a boolean comes back as the string
            // "true". An empty image list also yields "true".
            if (loaded == "true")
            {
                return;
            }
            await Task.Delay(100);
        }
    }
    private void ExplorerTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeView tree)
        {
            return;
        }

        var source = e.OriginalSource as DependencyObject;
        while (source is not null and not TreeViewItem)
        {
            // VisualTreeHelper.GetParent throws for anything that is not a Visual or Visual3D,
            // such as a Run inside a TextBlock. Those elements are walked through their logical
            // parent instead.
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        if (source is TreeViewItem item)
        {
            // The clicked row is selected so that the context menu, which acts through
            // GetExplorerTarget, applies to it.
            item.IsSelected = true;
            item.Focus();
        }
        else if (tree.SelectedItem is TreeViewItem selected)
        {
            // Clicking empty space clears the selection, so commands fall back to the root folder.
            selected.IsSelected = false;
        }

        if (source is null)
        {
            tree.Focus();
        }
    }

    private void ExplorerTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not TreeView tree)
        {
            return;
        }

        // 行以外のところをクリックしたときは、入力先をツリーに移しておく。
        var source = e.OriginalSource as DependencyObject;
        while (source is not null and not TreeViewItem)
        {
            source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        if (source is null)
        {
            tree.Focus();
        }
    }

    /// <summary>見ているエクスプローラ上で「今」扱いの対象。選択中の行、それが無ければルートフォルダの行。</summary>
    private ExplorerTarget? GetExplorerTarget()
    {
        var group = ActiveGroup;
        if (group?.RootFolder is null)
        {
            return null;
        }
        var rootItem = group.ExplorerTree.Items.OfType<TreeViewItem>().FirstOrDefault();
        if (rootItem?.Tag is not FileNodeInfo rootInfo)
        {
            return null;
        }
        // A selected root row is treated the same as no selection, and IsRoot is true.
        if (group.ExplorerTree.SelectedItem is TreeViewItem selected &&
            selected.Tag is FileNodeInfo selectedInfo &&
            !ReferenceEquals(selected, rootItem))
        {
            return new ExplorerTarget(selected, selectedInfo, false);
        }

        return new ExplorerTarget(rootItem, rootInfo, true);
    }

    private void UpdateExplorerFileMenu()
    {
        var target = GetExplorerTarget();
        ExplorerNewFileMenuItem.IsEnabled = target is not null;
        ExplorerNewFolderMenuItem.IsEnabled = target is not null;
        // Rename and delete never apply to the root folder.
        ExplorerRenameMenuItem.IsEnabled = target is not null && !target.IsRoot;
        ExplorerDeleteMenuItem.IsEnabled = target is not null && !target.IsRoot;
        ExplorerShowInExplorerMenuItem.IsEnabled = target is not null;
        ExplorerCopyPathMenuItem.IsEnabled = target is not null;
        ExplorerCopyRelativePathMenuItem.IsEnabled = target is not null;
    }

    /// <summary>新規作成先として使うフォルダ。選択行がファイルなら、その親フォルダを使う。</summary>
    private static string GetTargetDirectory(ExplorerTarget target) =>
        target.Info.IsDirectory ? target.Info.Path : Path.GetDirectoryName(target.Info.Path) ?? target.Info.Path;

    private void ExplorerNewFile_Click(object sender, RoutedEventArgs e)
    {
        var target = GetExplorerTarget();
        var group = ActiveGroup;
        if (target is null || group is null)
        {
            return;
        }
        var folder = GetTargetDirectory(target);

        const string defaultName = "新しいファイル.md";
        var dialog = new InputDialog("新しいファイル", "ファイル名(拡張子を省略すると .md になります):",
            defaultName, Path.GetFileNameWithoutExtension(defaultName).Length) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var name = dialog.Value.Trim();
        // The extension is added only when none was typed. An empty name is passed on unchanged so
        // validation reports it.
        if (name.Length > 0 && Path.GetExtension(name).Length == 0)
        {
            name += DefaultNewFileExtension;
        }
        var path = Path.Combine(folder, name);
        // Validation runs after the extension is added, so the file-type check sees the final
        // name.
        if (!ValidateEntryName(name, isDirectory: false, path))
        {
            return;
        }

        try
        {
            // The handle is disposed at once so the file is not held open when OpenFile reads it.
            using (File.Create(path))
            {
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileOperationError(ex);
            return;
        }

        RefreshExplorerKeeping(group, path);
        OpenFile(path);
    }

    private void ExplorerNewFolder_Click(object sender, RoutedEventArgs e)
    {
        var target = GetExplorerTarget();
        var group = ActiveGroup;
        if (target is null || group is null)
        {
            return;
        }
        var folder = GetTargetDirectory(target);

        var dialog = new InputDialog("新しいフォルダ", "フォルダ名:", "新しいフォルダ") { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var name = dialog.Value.Trim();
        var path = Path.Combine(folder, name);
        if (!ValidateEntryName(name, isDirectory: true, path))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileOperationError(ex);
            return;
        }

        RefreshExplorerKeeping(group, path);
        StatusText.Text = "フォルダを作成しました: " + path;
    }

    /// <summary>新規のファイル・フォルダ名が正しいか。正しくなければ理由を表示する。</summary>
    private bool ValidateEntryName(string name, bool isDirectory, string fullPath)
    {
        string? problem = null;
        // Only the first failing rule is reported. Existence is checked last.
        if (name.Length == 0)
        {
            problem = "名前を入力してください。";
        }
        else if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            problem = "名前に使えない文字が含まれています。\n(\\ / : * ? \" < > | など)";
        }
        else if (name == "." || name == ".." || name.EndsWith('.') || name.EndsWith(' '))
        {
            problem = "名前の末尾に「.」や空白は使えません。";
        }
        else if (isDirectory && name.StartsWith('.'))
        {
            // Folders starting with "." are refused because the explorer does not list them.
            problem = "「.」で始まるフォルダは、エクスプローラに表示されないため作れません。";
        }
        else if (!isDirectory && !FileTypes.IsTarget(fullPath))
        {
            problem = "この種類のファイルは、エクスプローラに表示されません。\n" +
                      "(表示するファイルの種類は、メニュー「ファイル」→「設定」で変更できます)";
        }
        else if (File.Exists(fullPath) || Directory.Exists(fullPath))
        {
            problem = "同じ名前のファイルまたはフォルダがすでにあります。";
        }

        if (problem is null)
        {
            return true;
        }
        MessageBox.Show(this, problem, "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    private void ExplorerRename_Click(object sender, RoutedEventArgs e)
    {
        RenameExplorerTarget();
    }

    private void RenameExplorerTarget()
    {
        var target = GetExplorerTarget();
        var group = ActiveGroup;
        if (target is null || group is null || target.IsRoot)
        {
            return;
        }

        var oldPath = target.Info.Path;
        var oldName = Path.GetFileName(oldPath);
        var isDirectory = target.Info.IsDirectory;
        // ファイルは拡張子を除いた部分を選んだ状態でダイアログを開く。
        var selectLength = isDirectory ? -1 : Path.GetFileNameWithoutExtension(oldName).Length;
        var dialog = new InputDialog("名前の変更", "新しい名前:", oldName, selectLength) { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        var name = dialog.Value.Trim();
        if (name == oldName)
        {
            return;
        }

        var parent = Path.GetDirectoryName(oldPath) ?? string.Empty;
        var newPath = Path.Combine(parent, name);
        // Windows のファイル名は大文字・小文字を区別しないため、大文字・小文字だけ変える名前変更も認める。
        var caseOnly = string.Equals(name, oldName, StringComparison.OrdinalIgnoreCase);
        if (caseOnly)
        {
            if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                ValidateEntryName(name, isDirectory, newPath);
                return;
            }
        }
        else if (!ValidateEntryName(name, isDirectory, newPath))
        {
            return;
        }

        // Expanded folders are captured before the move, because their old paths no longer exist
        // afterwards. For a folder rename they are remapped below.
        var expanded = CollectExpandedFolders(group);
        try
        {
            if (isDirectory)
            {
                if (caseOnly)
                {
                    // フォルダの名前の大文字・小文字だけの変更は、直接はできないことがある。
                    var stash = Path.Combine(parent, oldName + "." + Guid.NewGuid().ToString("N"));
                    Directory.Move(oldPath, stash);
                    Directory.Move(stash, newPath);
                }
                else
                {
                    Directory.Move(oldPath, newPath);
                }
            }
            else
            {
                File.Move(oldPath, newPath);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowFileOperationError(ex);
            return;
        }

        // Open tabs and recent lists are remapped before the tree reload, so the reload sees the
        // new paths.
        ApplyRenamedPath(oldPath, newPath);
        if (isDirectory)
        {
            expanded = expanded.Select(p => RemapPath(p, oldPath, newPath) ?? p).ToList();
        }
        RefreshExplorerKeeping(group, newPath, expanded);
        StatusText.Text = "名前を変更しました: " + name;
    }

    /// <summary>ファイル・フォルダの名前を開いているタブ、フォルダ一覧、最近使ったものに反映する。</summary>
    private void ApplyRenamedPath(string oldPath, string newPath)
    {
        foreach (var group in _groups)
        {
            foreach (var tab in group.Tabs)
            {
                if (tab.FilePath is null || RemapPath(tab.FilePath, oldPath, newPath) is not string newTabPath)
                {
                    continue;
                }
                tab.FilePath = newTabPath;
                tab.UpdateFileStamp();
            }
            if (group.RootFolder is string root && RemapPath(root, oldPath, newPath) is { } newRoot)
            {
                // アクティブ以外のグループは、新しいパスでツリーを読み込み直す。
                if (group != ActiveGroup)
                {
                    LoadExplorerRoot(group, newRoot);
                }
                else
                {
                    group.RootFolder = newRoot;
                }
            }
        }
        RemapRecent(_recentFiles, oldPath, newPath);
        RemapRecent(_recentFolders, oldPath, newPath);
        RefreshRecentFolderPanel();
        UpdatePreviewFolder();
        UpdateTitle();
    }

    private static void RemapRecent(List<string> list, string oldPath, string newPath)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (RemapPath(list[i], oldPath, newPath) is { } remapped)
            {
                list[i] = remapped;
            }
        }
        RecentItems.Trim(list, int.MaxValue);
    }

    /// <summary><paramref name="path"/> が <paramref name="root"/> 自体、またはその中にあるか。</summary>
    private static bool IsSameOrInside(string path, string root) =>
        RemapPath(path, root, root) is not null;

    /// <summary>
    /// パスが <paramref name="oldPath"/> 自体 (大文字・小文字は区別しない) なら
    /// <paramref name="newPath"/> に、その中にあるなら <paramref name="oldPath"/> の部分を
    /// <paramref name="newPath"/> に置き換えたパスを返す。どちらでもなければ <c>null</c>。
    /// </summary>
    private static string? RemapPath(string path, string oldPath, string newPath)
    {
        if (string.Equals(path, oldPath, StringComparison.OrdinalIgnoreCase))
        {
            return newPath;
        }
        var oldPrefix = oldPath.EndsWith(Path.DirectorySeparatorChar)
            ? oldPath
            : oldPath + Path.DirectorySeparatorChar;
        if (!path.StartsWith(oldPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // The separator in oldPrefix keeps sibling names from matching. With old C:\a\b and new
        // C:\a\c, the path C:\a\b\x.md becomes C:\a\c\x.md, while C:\a\bb\x.md returns null.
        return newPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + path[oldPrefix.Length..];
    }

    private void ExplorerDelete_Click(object sender, RoutedEventArgs e)
    {
        DeleteExplorerTarget();
    }

    private void DeleteExplorerTarget()
    {
        var target = GetExplorerTarget();
        var group = ActiveGroup;
        if (target is null || group is null || target.IsRoot)
        {
            return;
        }

        var path = target.Info.Path;
        var isDirectory = target.Info.IsDirectory;
        var name = Path.GetFileName(path);

        // 消す対象 (またはその中) のファイルを開いているタブを先に集める。
        var affected = _groups
            .SelectMany(g => g.Tabs.Select(t => (g, t)))
            .Where(x => x.t.FilePath is not null && IsSameOrInside(x.t.FilePath, path))
            .ToList();
        // A dirty or locked tab in any group blocks the delete.
        var blockingTab = affected.Select(x => x.t).FirstOrDefault(t => t.IsDirty || t.IsLocked);
        if (blockingTab is not null)
        {
            MessageBox.Show(this,
                $"「{blockingTab.Name}」は、{(blockingTab.IsDirty ? "未保存の変更があります。先に保存するか、閉じてから削除してください。" : "ロックされています。ロックを解除してから削除してください。")}",
                "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Only tabs in the active group are counted and closed; tabs in other groups stay open.
        var affectedInSelectedGroup = affected.Count(x => ReferenceEquals(x.g, group));
        var message = $"「{name}」をごみ箱に移動しますか?";
        if (isDirectory)
        {
            message += "\nフォルダの中身もすべて移動します。";
        }
        if (affectedInSelectedGroup > 0)
        {
            message += $"\n開いているタブ({affectedInSelectedGroup}個)は閉じます。";
        }
        // The default button is No.
        if (MessageBox.Show(this, message, "削除の確認", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            if (isDirectory)
            {
                // 完全には消さず、ごみ箱に移す。
                FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            else
            {
                // A cancel in the shell's dialog surfaces as OperationCanceledException, which is
                // caught below.
                FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            ShowFileOperationError(ex);
            return;
        }

        foreach (var (tabGroup, tab) in affected)
        {
            if (ReferenceEquals(tabGroup, group))
            {
                // No save prompt is needed because dirty tabs were rejected above.
                TryCloseTab(tab, checkSave: false);
            }
        }
        RemoveRecent(_recentFiles, path);
        RemoveRecent(_recentFolders, path);
        RefreshRecentFolderPanel();
        var parent = Path.GetDirectoryName(path);
        RefreshExplorerKeeping(group, parent);
        StatusText.Text = "ごみ箱に移動しました: " + name;
    }

    private static void RemoveRecent(List<string> list, string path)
    {
        list.RemoveAll(p => IsSameOrInside(p, path));
    }

    private void ExplorerShowInExplorer_Click(object sender, RoutedEventArgs e)
    {
        var target = GetExplorerTarget();
        if (target is null)
        {
            return;
        }

        var fullPath = target.Info.Path;
        try
        {
            // フォルダは中へ入って開き、ファイルはそのファイルを選んだ状態で親フォルダを開く。
            var arguments = target.Info.IsDirectory ? "\"" + fullPath + "\"" : $"/select,\"{fullPath}\"";
            Process.Start(new ProcessStartInfo("explorer.exe")
            {
                Arguments = arguments,
                UseShellExecute = true
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            StatusText.Text = "エクスプローラを開けませんでした: " + ex.Message;
        }
    }

    private void ExplorerCopyPath_Click(object sender, RoutedEventArgs e)
    {
        var target = GetExplorerTarget();
        if (target is null)
        {
            return;
        }

        try
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            Clipboard.SetText(target.Info.Path);
            StatusText.Text = "パスをコピーしました: " + target.Info.Path;
        }
        catch (ExternalException)
        {
            StatusText.Text = "クリップボードを使用できませんでした。";
        }
    }

    private void ExplorerCopyRelativePath_Click(object sender, RoutedEventArgs e)
    {
        var target = GetExplorerTarget();
        var group = ActiveGroup;
        if (target is null || group is null)
        {
            return;
        }

        CopyRelativePath(group, target.Info.Path);
    }

    /// <summary>エクスプローラ上のパスを、開いているフォルダからの相対パスにして返す。フォルダの外なら <c>null</c>。</summary>
    private static string? GetRelativePathFromRoot(TabGroup group, string? path)
    {
        if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(group.RootFolder))
        {
            return null;
        }
        try
        {
            var relative = Path.GetRelativePath(group.RootFolder, path);
            // This uses the same outside-the-folder rule as image embedding: "..", a "..\" prefix,
            // or a rooted result mean null.
            return relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                   !Path.IsPathRooted(relative)
                ? relative
                : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private void CopyRelativePath(TabGroup group, string path)
    {
        var relative = GetRelativePathFromRoot(group, path);
        if (relative is null)
        {
            StatusText.Text = "開いているフォルダの外にあるため、相対パスを求められません。";
            return;
        }
        try
        {
            Clipboard.SetText(relative);
            StatusText.Text = "相対パスをコピーしました: " + relative;
        }
        catch (ExternalException)
        {
            StatusText.Text = "クリップボードを使用できませんでした。";
        }
    }
}
