/*
 * Manages document tabs across all tab groups: creating untitled tabs, opening files or folders,
 * saving with optional Markdown formatting, closing with a save prompt, and reloading when a file
 * changes on disk. Files reach OpenFile from the command line, the open dialog, the recent lists
 * and drag and drop. OpenFile reuses any tab that already holds the path and otherwise builds a
 * new one with LoadDocumentTab before adding it to the visible strip. Saving and reloading both
 * end by marking the tab clean and refreshing its file stamp, which CheckExternalChanges compares
 * against on each timer tick and each window activation. Switching tabs moves the shared editor
 * onto the chosen tab's document and refreshes the title, status bar, outline and preview.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace IxviNor;

/// <summary>
/// 文書(タブ)の新規・開く・保存・閉じる、外部での変更、最近使ったもの、ドロップ、ステータスバーの処理。
/// </summary>
public partial class MainWindow
{
    /// <summary>タイトルの変化を見ているタブ。</summary>
    private DocumentTab? _titleTab;

    /// <summary>外部での変更を確認中か(確認のメッセージ中に重ねて確認しないため)。</summary>
    private bool _isCheckingExternalChanges;

    /// <summary>
    /// 渡されたファイルをタブで開く。フォルダはエクスプローラに表示する。
    /// </summary>
    public void OpenExternalFiles(IEnumerable<string> paths)
    {
        // A group is created first so that the paths below have somewhere to go;
        // ShowFolderInExplorer returns early without an active group.
        if (ActiveGroup == null)
        {
            AddNewGroup();
        }

        // Paths are handled in order, and OpenFile selects each tab it opens or finds, so with
        // several files the last one ends up selected.
        foreach (var path in paths)
        {
            // A folder is loaded into the sidebar explorer. Anything else goes to OpenFile,
            // including a path that no longer exists, and a read failure there is reported in a
            // message box.
            if (Directory.Exists(path))
            {
                ShowFolderInExplorer(path);
            }
            else
            {
                OpenFile(path);
            }
        }

        // 最小化されていれば元に戻して前面に出す
        if (WindowState == WindowState.Minimized)
        {
            // The window is restored before Activate so that it both reappears and takes focus.
            SystemCommands.RestoreWindow(this);
        }
        Activate();
    }

    /// <summary>
    /// アクティブなグループのエクスプローラにフォルダを表示する。
    /// </summary>
    private void ShowFolderInExplorer(string folder)
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }
        // The folder becomes the explorer root of the active group. The explorer is then forced
        // visible, and the sidebar is reapplied with restoreSize true so that a collapsed sidebar
        // reopens at its remembered width.
        LoadExplorerRoot(group, folder);
        group.IsExplorerVisible = true;
        ApplySidebarLayout(true);
    }

    /// <summary>
    /// アクティブなグループに新しい無題のタブを作って選択する。
    /// </summary>
    private DocumentTab AddNewTab()
    {
        // どのグループの無題のタブも使っていない、いちばん小さい番号にする
        var used = _groups
            .SelectMany(g => g.Tabs)
            .Where(t => t.FilePath == null)
            .Select(t => t.UntitledIndex)
            .ToHashSet();
        // Indexes are gathered from every group, not only the active one, and the loop takes the
        // smallest free number. For example, with untitled 1, 2 and 4 open, the new tab gets 3.
        var index = 1;
        while (used.Contains(index))
        {
            index++;
        }

        // A null path marks the tab as untitled. File tabs are created with index 0 in
        // LoadDocumentTab, and AddNewTab only looks at tabs whose FilePath is null, so that 0
        // never blocks an untitled number.
        var tab = new DocumentTab(null, string.Empty, index);
        Tabs.Add(tab);
        TabStrip.SelectedItem = tab;
        TabStrip.ScrollIntoView(tab);
        // Showing the new document is left to TabStrip_SelectionChanged; focus is moved to the
        // editor here so typing can start at once.
        Editor.Focus();
        return tab;
    }

    /// <summary>
    /// ファイルを開く。すでに開いているタブがあればそのタブを選ぶ。
    /// 開けなかったときは(メッセージを出して) null。
    /// </summary>
    private DocumentTab? OpenFile(string path)
    {
        // The duplicate check spans all groups and ignores case. A tab already open in another
        // group is activated there instead of a second copy being loaded.
        var opened = _groups
            .SelectMany(g => g.Tabs)
            .FirstOrDefault(t => string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
        if (opened != null)
        {
            ActivateTab(opened);
            TabStrip.ScrollIntoView(opened);
            return opened;
        }

        // A null result means LoadDocumentTab has already shown a message, so this method only
        // passes the null on. Only a fresh tab is added, selected and recorded in the recent
        // files.
        var tab = LoadDocumentTab(path);
        if (tab == null)
        {
            return null;
        }

        Tabs.Add(tab);
        TabStrip.SelectedItem = tab;
        TabStrip.ScrollIntoView(tab);
        RecentItems.Add(_recentFiles, path, _recentLimit);
        StatusText.Text = "開きました: " + tab.Name;
        return tab;
    }

    /// <summary>
    /// ファイルを読み、文字コードを判定して新しいタブ(どこにも追加しない)を作る。
    /// 大きすぎるときや読めないときはメッセージを出して null。
    /// </summary>
    private DocumentTab? LoadDocumentTab(string path)
    {
        // The size check runs before reading, so an oversized file is never loaded into memory;
        // sizeMb is used only for the message.
        if (FileTypes.ExceedsLimit(path, out var sizeMb))
        {
            MessageBox.Show(this,
                "ファイルが大きすぎます(" + sizeMb.ToString("0.0", CultureInfo.CurrentCulture) + " MB): "
                + Path.GetFileName(path) + "\n開けるのは " + FileTypes.MaxFileSizeMb
                + " MB までです(上限は設定で変更できます)。",
                "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        byte[] data;
        try
        {
            // The whole file is read as raw bytes so that TextFileEncoding.Decode can detect the
            // encoding before any conversion to text.
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "ファイルを開けませんでした。\n" + ex.Message,
                "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        var decoded = TextFileEncoding.Decode(data);
        var tab = new DocumentTab(path, decoded.Text, 0);
        // Encoding and line ending are stored on the tab so that SaveTab writes back in the same
        // encoding, GetNewLine can use the same line ending when formatting, and the status bar
        // can show both.
        tab.SetEncoding(decoded.Encoding, decoded.EncodingName);
        tab.RefreshLineEnding();
        return tab;
    }

    /// <summary>
    /// タブを保存する。無題のときや名前を付けて保存のときは保存先を尋ねる。
    /// キャンセルまたは失敗したときは false。
    /// </summary>
    private bool SaveTab(DocumentTab tab, bool saveAs)
    {
        var path = tab.FilePath;
        // Save As, or any untitled tab, goes through the dialog. A plain Save of a file tab writes
        // to its existing path without asking.
        if (saveAs || path == null)
        {
            // An existing file proposes its own name and an untitled tab proposes 無題.md. The
            // dialog opens in the file's folder, or else in the group's root.
            var dialog = new SaveFileDialog
            {
                Filter = "Markdown (*.md)|*.md|テキスト (*.txt)|*.txt|すべてのファイル (*.*)|*.*",
                FileName = path != null ? tab.Name : "無題.md",
                DefaultExt = ".md",
                InitialDirectory = GetDialogFolder(tab)
            };
            if (dialog.ShowDialog(this) != true)
            {
                // Cancelling returns false before anything changes, and ConfirmSaveTab turns that
                // into cancelling the close.
                return false;
            }
            path = dialog.FileName;
        }

        // Markdown は設定に従って整形してから保存し、整形した内容を編集欄にも反映する
        var text = tab.Document.Text;
        // Formatting depends on the target path, so saving an untitled tab as .md formats it while
        // saving it as .txt does not. The tab's own line ending (CRLF, LF or CR) is passed in so
        // that the formatter keeps that style.
        if (FileTypes.IsMarkdown(path) && _saveFormat.AnyEnabled)
        {
            var formatted = MarkdownSaveFormatter.Apply(text, _saveFormat, GetNewLine(tab.LineEnding));
            if (formatted != text)
            {
                // Only a real change is written back into the document. It goes through
                // SetDocumentText so that the caret stays near its place if the tab is on screen.
                SetDocumentText(tab, formatted);
                text = formatted;
            }
        }

        byte[] bytes;
        try
        {
            // Encoding happens before the file is touched. If a character cannot be represented in
            // the tab's encoding, the save stops and the file on disk is left as it was.
            bytes = TextFileEncoding.Encode(text, tab.Encoding);
        }
        catch (EncoderFallbackException)
        {
            MessageBox.Show(this, "この文字コード(" + tab.EncodingName + ")では保存できない文字があります。",
                "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // This is checked before writing, because the file always exists afterwards; the result
        // decides whether the explorer tree needs a refresh.
        var isNewFile = !File.Exists(path);
        try
        {
            File.WriteAllBytes(path, bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "IxviNor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Tab state changes only after a successful write. For Save As, FilePath changes here.
        // UpdateFileStamp records the new file state so that CheckExternalChanges does not take
        // this save for an outside change.
        tab.FilePath = path;
        tab.MarkClean();
        tab.UpdateFileStamp();
        tab.RefreshLineEnding();
        RecentItems.Add(_recentFiles, path, _recentLimit);
        // File kind, title, status bar and preview folder depend on the path, so they are
        // refreshed only when the saved tab is the one on screen.
        if (tab == ActiveTab)
        {
            ApplyFileKind();
            UpdateTitle();
            UpdateStatusBar();
            UpdatePreviewFolder();
        }
        StatusText.Text = "保存しました: " + path;

        // 開いているフォルダに新しいファイルができたらツリーに出す
        if (isNewFile && ActiveGroup is { } group && GetRelativePathFromRoot(group, path) != null)
        {
            RefreshExplorerKeeping(group, path);
        }
        return true;
    }

    /// <summary>
    /// ファイルを読み直してタブの内容を置き換える(確認はしない)。読めないときは false。
    /// </summary>
    private bool ReloadTab(DocumentTab tab)
    {
        // Untitled tabs have nothing to reload. Unlike LoadDocumentTab, this method reports
        // failures in the status bar rather than in a message box, and the tab keeps its current
        // text.
        var path = tab.FilePath;
        if (path == null)
        {
            return false;
        }
        if (FileTypes.ExceedsLimit(path, out _))
        {
            StatusText.Text = "ファイルが大きすぎるため再読み込みできませんでした: " + tab.Name;
            return false;
        }

        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "再読み込みできませんでした: " + tab.Name + " (" + ex.Message + ")";
            return false;
        }

        var decoded = TextFileEncoding.Decode(data);
        // The document object is kept and only its text is replaced, so any editor showing it
        // stays attached. Encoding and line ending are then detected again, and the tab is marked
        // clean with a fresh stamp so the same disk change is not reported twice.
        SetDocumentText(tab, decoded.Text);
        tab.SetEncoding(decoded.Encoding, decoded.EncodingName);
        tab.RefreshLineEnding();
        tab.MarkClean();
        tab.UpdateFileStamp();
        if (tab == ActiveTab)
        {
            UpdateStatusBar();
        }
        return true;
    }

    /// <summary>
    /// タブの本文を置き換える。編集欄に表示中なら、カーソルをなるべく元の位置に残す。
    /// </summary>
    private void SetDocumentText(DocumentTab tab, string text)
    {
        // Whether the tab is on screen is decided by document identity, and the caret offset is
        // read before the text changes.
        var isShown = ReferenceEquals(tab.Document, Editor.Document);
        var caret = Editor.CaretOffset;
        tab.Document.Text = text;
        if (isShown)
        {
            // The old offset is clamped to the new length; for example, a caret at 500 in a text
            // cut to 320 characters lands at 320. The offset is kept, not the line, so the caret
            // can end up on another line if earlier text changed.
            Editor.CaretOffset = Math.Min(caret, text.Length);
        }
    }

    /// <summary>
    /// 改行コードの表示名("CRLF" など)から改行文字を返す。
    /// </summary>
    private static string GetNewLine(string lineEnding)
    {
        // Any name other than LF or CR, including an unknown one, falls back to CRLF.
        return lineEnding switch
        {
            "LF" => "\n",
            "CR" => "\r",
            _ => "\r\n"
        };
    }

    /// <summary>
    /// ファイルの選択画面で最初に開くフォルダ。タブのファイルのフォルダ、なければグループのフォルダ。
    /// </summary>
    private string GetDialogFolder(DocumentTab? tab)
    {
        // When there is neither a file path nor a group root, the result is an empty string.
        if (tab?.FilePath is { } path)
        {
            return Path.GetDirectoryName(path) ?? string.Empty;
        }
        return ActiveGroup?.RootFolder ?? string.Empty;
    }

    /// <summary>
    /// タブを閉じる。checkSave のときは先に保存の確認をとる。キャンセルされたら false。
    /// </summary>
    private bool TryCloseTab(DocumentTab tab, bool checkSave)
    {
        // The prompt comes first; if the user cancels or the save fails, nothing is removed.
        if (checkSave && !ConfirmSaveTab(tab))
        {
            return false;
        }

        // A tab found in no group counts as already closed, and the method reports success.
        var group = _groups.FirstOrDefault(g => g.Tabs.Contains(tab));
        if (group == null)
        {
            return true;
        }

        // 選択中のタブを閉じるときは、先に隣(次、なければ前)のタブを選ぶ
        var isSelected = group == ActiveGroup ? tab == ActiveTab : group.SelectedTab == tab;
        if (isSelected)
        {
            var index = group.Tabs.IndexOf(tab);
            // The next tab is preferred, then the previous one. Closing B in A, B, C selects C,
            // closing C selects B, and closing the only tab gives null.
            var neighbour = index + 1 < group.Tabs.Count
                ? group.Tabs[index + 1]
                : index > 0 ? group.Tabs[index - 1] : null;
            // In the active group the strip's selection is changed, which runs
            // TabStrip_SelectionChanged. With no neighbour, or in a background group, SelectedTab
            // is set directly, possibly to null.
            if (group == ActiveGroup && neighbour != null)
            {
                TabStrip.SelectedItem = neighbour;
            }
            else
            {
                group.SelectedTab = neighbour;
            }
        }

        // The pin is cleared before removal, and RefreshSecondary runs afterwards so the second
        // editor leaves the closed tab's document.
        var wasPinned = group.PinnedTab == tab;
        if (wasPinned)
        {
            group.PinnedTab = null;
        }
        group.Tabs.Remove(tab);
        if (wasPinned)
        {
            RefreshSecondary();
        }
        return true;
    }

    /// <summary>
    /// 変更のあるタブについて、保存・破棄・キャンセルを尋ねる。閉じてよければ true。
    /// </summary>
    private bool ConfirmSaveTab(DocumentTab tab)
    {
        if (!tab.IsDirty)
        {
            return true;
        }

        // The tab is brought to the front so the user can see which document the question is
        // about.
        ActivateTab(tab);
        var result = MessageBox.Show(this, "「" + tab.Name + "」への変更を保存しますか?", "IxviNor",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes closes only if the save succeeds, so cancelling a Save As dialog keeps the tab open.
        // No discards the changes, and Cancel or closing the box keeps the tab.
        return result switch
        {
            MessageBoxResult.Yes => SaveTab(tab, false),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    /// <summary>
    /// 外部での変更による自動の再読み込みを切り替える。
    /// </summary>
    private void SetAutoReload(bool enabled)
    {
        // The timer runs only while auto-reload is on. Window activation still calls
        // CheckExternalChanges either way; with auto-reload off, a changed tab is asked about
        // rather than reloaded.
        _isAutoReloadEnabled = enabled;
        if (enabled)
        {
            _externalChangeTimer.Start();
        }
        else
        {
            _externalChangeTimer.Stop();
        }
    }

    /// <summary>
    /// 全グループのタブについて、ファイルの削除や外部での変更を確かめる。
    /// 未保存の変更がある場合は、必ず尋ねてから読み直す。
    /// </summary>
    private void CheckExternalChanges()
    {
        // Activation and the timer can both fire while a message box below is open, and this early
        // return keeps those calls from asking a second time.
        if (_isCheckingExternalChanges)
        {
            return;
        }
        _isCheckingExternalChanges = true;
        try
        {
            // ToList takes a snapshot, so the loop is unaffected if tabs are added or closed while
            // a message box is open.
            foreach (var tab in _groups.SelectMany(g => g.Tabs).ToList())
            {
                if (tab.FilePath == null)
                {
                    continue;
                }

                // A missing file is reported in the status bar once, flagged through
                // IsMissingNotified, and then skipped on later checks.
                tab.RefreshMissing();
                if (tab.IsMissing)
                {
                    if (!tab.IsMissingNotified)
                    {
                        StatusText.Text = "ファイルが見つかりません: " + tab.FilePath;
                        tab.IsMissingNotified = true;
                    }
                    continue;
                }
                if (!tab.HasChangedOnDisk())
                {
                    continue;
                }

                // Only a clean tab with auto-reload on is reloaded silently. A dirty tab is always
                // asked about, and so is a clean one when auto-reload is off.
                if (!tab.IsDirty && _isAutoReloadEnabled)
                {
                    if (ReloadTab(tab))
                    {
                        StatusText.Text = "外部で変更されたため再読み込みしました: " + tab.Name;
                    }
                    continue;
                }

                var message = "「" + tab.Name + "」は外部で変更されました。\n"
                    + (tab.IsDirty ? "未保存の変更を破棄して再読み込みしますか?" : "再読み込みしますか?");
                if (MessageBox.Show(this, message, "IxviNor", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.Yes)
                {
                    if (ReloadTab(tab))
                    {
                        StatusText.Text = "再読み込みしました: " + tab.Name;
                    }
                    else
                    {
                        // 読めなかったときも、次に変更されるまでは尋ねない(理由はステータスバーに出ている)
                        tab.UpdateFileStamp();
                    }
                }
                else
                {
                    // 次に変更されるまでは尋ねない
                    tab.UpdateFileStamp();
                }
            }
        }
        finally
        {
            // The flag is reset in finally so that an exception cannot leave checks blocked. The
            // explorer check runs after the flag has been released.
            _isCheckingExternalChanges = false;
        }
        CheckExplorerChanges();
    }

    private void ExternalChangeTimer_Tick(object? sender, EventArgs e)
    {
        CheckExternalChanges();
    }

    private void MainWindow_Activated(object? sender, EventArgs e)
    {
        CheckExternalChanges();
    }

    // --- 最近使ったもの ---

    private void LoadRecentItems(AppSettings settings)
    {
        // The limit is clamped first and then applied to both lists, so stored settings with more
        // entries than the limit are cut down on load.
        _recentLimit = RecentItems.ClampLimit(settings.RecentItemsLimit);
        _recentFiles.Clear();
        _recentFiles.AddRange(settings.RecentFiles);
        _recentFolders.Clear();
        _recentFolders.AddRange(settings.RecentFolders);
        RecentItems.Trim(_recentFiles, _recentLimit);
        RecentItems.Trim(_recentFolders, _recentLimit);
    }

    /// <summary>
    /// Lowering the limit trims both lists at once. The folder panel is redrawn here, while the
    /// menus are rebuilt each time they open.
    /// </summary>
    private void SetRecentLimit(int limit)
    {
        _recentLimit = RecentItems.ClampLimit(limit);
        RecentItems.Trim(_recentFiles, _recentLimit);
        RecentItems.Trim(_recentFolders, _recentLimit);
        RefreshRecentFolderPanel();
    }

    /// <summary>
    /// The menu is rebuilt on every opening, so it always matches the current list.
    /// </summary>
    private void RecentFilesMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        FillRecentMenu(RecentFilesMenu, _recentFiles, OpenRecentFile);
    }

    private void RecentFoldersMenu_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        FillRecentMenu(RecentFoldersMenu, _recentFolders, OpenRecentFolder);
    }

    /// <summary>
    /// 最近使ったもののメニューを、新しい順に作り直す。
    /// </summary>
    private static void FillRecentMenu(MenuItem menu, List<string> paths, Action<string> open)
    {
        // An empty list shows one disabled (なし) entry so that the submenu is not blank.
        menu.Items.Clear();
        if (paths.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "(なし)", IsEnabled = false });
            return;
        }

        foreach (var path in paths)
        {
            // 「_」がアクセスキーにならないよう重ねて書く
            var item = new MenuItem { Header = path.Replace("_", "__") };
            // Each handler captures its own path, because foreach gives a fresh variable on every
            // iteration.
            item.Click += (_, _) => open(path);
            menu.Items.Add(item);
        }
    }

    private void OpenRecentFile(string path)
    {
        // After the warning, a vanished file is removed from the list, so it is absent from the
        // menu the next time it opens.
        if (!File.Exists(path))
        {
            MessageBox.Show(this, "ファイルが見つかりません:\n" + path, "IxviNor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            RecentItems.Remove(_recentFiles, path);
            return;
        }
        OpenFile(path);
    }

    private void OpenRecentFolder(string path)
    {
        if (!Directory.Exists(path))
        {
            MessageBox.Show(this, "フォルダが見つかりません:\n" + path, "IxviNor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            RecentItems.Remove(_recentFolders, path);
            // The folder list also feeds a panel, which is refreshed at once.
            RefreshRecentFolderPanel();
            return;
        }
        ShowFolderInExplorer(path);
    }

    // --- タイトルとステータスバー ---

    /// <summary>
    /// ウィンドウのタイトルをアクティブなタブに合わせる。タブのタイトル(変更の印)の変化にも追従する。
    /// </summary>
    private void UpdateTitle()
    {
        var tab = ActiveTab;
        // The handler moves from the previously watched tab to the new one, so only the active
        // tab's title changes update the window title.
        if (!ReferenceEquals(tab, _titleTab))
        {
            if (_titleTab != null)
            {
                _titleTab.PropertyChanged -= TitleTab_PropertyChanged;
            }
            _titleTab = tab;
            if (tab != null)
            {
                tab.PropertyChanged += TitleTab_PropertyChanged;
            }
        }
        // For example, a tab titled memo.md gives the window title memo.md - IxviNor.
        Title = tab == null ? "IxviNor" : tab.Title + " - IxviNor";
    }

    private void TitleTab_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(DocumentTab.Title))
        {
            UpdateTitle();
        }
    }

    /// <summary>
    /// ステータスバーにカーソル位置、文字コード、改行コードを出す。
    /// </summary>
    private void UpdateStatusBar()
    {
        var tab = ActiveTab;
        if (tab == null)
        {
            CaretPositionText.Text = string.Empty;
            EncodingText.Text = string.Empty;
            LineEndingText.Text = string.Empty;
            return;
        }

        // Line and column come from the editor's caret, so they describe the document currently in
        // the editor, which TabStrip_SelectionChanged keeps equal to the active tab's.
        var caret = Editor.TextArea.Caret;
        CaretPositionText.Text = "行 " + caret.Line + ", 列 " + caret.Column;
        EncodingText.Text = tab.EncodingName;
        LineEndingText.Text = tab.LineEnding;
    }

    // --- コマンド ---

    private void NewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AddNewTab();
    }

    private void OpenCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = FileTypes.BuildOpenFilter(),
            InitialDirectory = GetDialogFolder(ActiveTab),
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // Each selected file is opened in turn; a failure is reported per file and does not stop
        // the rest.
        foreach (var path in dialog.FileNames)
        {
            OpenFile(path);
        }
    }

    private void SaveCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab is { } tab)
        {
            SaveTab(tab, false);
        }
    }

    private void SaveAsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab is { } tab)
        {
            SaveTab(tab, true);
        }
    }

    private void CloseTabCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab is { } tab)
        {
            TryCloseTab(tab, true);
        }
    }

    private void ReloadFileCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Untitled tabs have no file, so the command does nothing for them.
        if (ActiveTab is not { FilePath: not null } tab)
        {
            return;
        }
        // A dirty tab needs confirmation. No is the default button, so pressing Enter keeps the
        // edits.
        if (tab.IsDirty
            && MessageBox.Show(this, "変更を破棄して再読み込みしますか?", "IxviNor",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        if (ReloadTab(tab))
        {
            StatusText.Text = "再読み込みしました: " + tab.Name;
        }
    }

    private void ToggleTabLockCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab is { } tab)
        {
            ToggleLock(tab);
        }
    }

    private void CloseOtherTabsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab is { } tab)
        {
            CloseOtherTabs(tab);
        }
    }

    // --- 編集欄とタブの切り替え ---

    /// <summary>
    /// 選ばれたタブの文書を編集欄に出し、表示を合わせる。
    /// </summary>
    private void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The view state of the document still in the editor is saved before the switch, which is
        // why the tab is found through the old Editor.Document rather than through ActiveTab.
        CaptureTabView(FindTabByDocument(Editor.Document));

        var tab = ActiveTab;
        // グループの切り替えで一覧が入れ替わる間は選択が空になるので、覚えているタブは消さない
        if (tab != null && ActiveGroup is { } group)
        {
            group.SelectedTab = tab;
        }

        // With no tab, a placeholder document is shown and the editor is disabled, so typing has
        // nowhere to go.
        Editor.Document = tab?.Document ?? _emptyDocument;
        Editor.IsEnabled = tab != null;
        if (tab != null)
        {
            RestoreTabView(tab);
        }
        ApplyFileKind();
        UpdateTitle();
        UpdateTabList();
        UpdateStatusBar();
        UpdatePreviewFolder();
        RefreshSecondary();
        RefreshOutline();
        // The preview render is started without being awaited.
        _ = RenderPreviewAsync();
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        // Stopping and starting again restarts the interval on each change, so the preview renders
        // only after typing pauses.
        _renderTimer.Stop();
        _renderTimer.Start();
    }

    private void Editor_CaretPositionChanged(object? sender, EventArgs e)
    {
        UpdateStatusBar();
    }

    // --- ファイルのドロップ ---

    /// <summary>
    /// ファイルのドラッグだけを受け付ける(タブやグループのドラッグはそれぞれの処理に任せる)。
    /// </summary>
    private void MainWindow_PreviewDragOver(object sender, DragEventArgs e)
    {
        // Other drag data is left unhandled so that the tab and group drag code can process it.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            return;
        }
        e.Effects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// ドロップされたファイルをタブで、フォルダをエクスプローラで開く。
    /// </summary>
    private void MainWindow_PreviewDrop(object sender, DragEventArgs e)
    {
        // Only a string array of paths is accepted. Setting Handled stops the drop from also
        // reaching inner controls such as the editor.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
        {
            return;
        }
        e.Handled = true;
        // メッセージを出してもドラッグ元を待たせないよう、ドロップが終わってから開く
        Dispatcher.BeginInvoke(() => OpenExternalFiles(paths));
    }
}
