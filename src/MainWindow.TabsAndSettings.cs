/*
 * Implements the window's handlers for document tabs, tab groups, settings, update checks, theme
 * and editor font size, mostly as thin event handlers that funnel into a few shared helpers. Tab
 * and group strips share one pattern: the element under the mouse is mapped to its ListBoxItem's
 * data, and clicks on embedded buttons are filtered out by IsInsideButton. Drag moves record a
 * candidate on left-button down and start DoDragDrop only after the system drag distance is
 * exceeded, sharing _dragStartPoint between tabs and groups. The settings dialog is filled from
 * current fields and, on OK, every value is pushed back through the Set… helpers. Theme and font
 * changes always end by re-sending the theme and size to the preview via ApplyPreviewStyleAsync.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Markdig;
using Microsoft.Win32;

namespace IxviNor;

/// <summary>
/// タブ操作・設定・テーマ・文字サイズの処理。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Closes every unlocked tab; iterating a snapshot keeps the loop valid if closing changes
    /// Tabs, and a false result from TryCloseTab stops the loop so the remaining tabs stay open.
    /// </summary>
    private void CloseAllTabsCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // ロックされているタブは残す
        foreach (var tab in Tabs.ToList())
        {
            if (!tab.IsLocked && !TryCloseTab(tab, true))
            {
                break;
            }
        }
    }

    /// <summary>
    /// 指定したタブとロック中のタブ以外を閉じる。
    /// </summary>
    private void CloseOtherTabs(DocumentTab keep)
    {
        foreach (var tab in Tabs.ToList())
        {
            // Skips the kept tab and locked tabs; as with closing all, the first close that
            // returns false ends the whole operation.
            if (tab != keep && !tab.IsLocked && !TryCloseTab(tab, true))
            {
                break;
            }
        }
    }

    /// <summary>
    /// タブのロック状態を切り替える。
    /// </summary>
    private void ToggleLock(DocumentTab tab)
    {
        tab.IsLocked = !tab.IsLocked;
        // Called after the flag flips so the move sees the new lock state.
        MoveTabForLockChange(tab);
        StatusText.Text = tab.IsLocked
            ? "タブをロックしました: " + tab.Name
            : "タブのロックを解除しました: " + tab.Name;
    }

    /// <summary>
    /// タブの閉じるボタン。ボタンに紐づくタブを閉じる。
    /// </summary>
    private void TabCloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The close button's DataContext is the tab item it sits in; any other sender is ignored.
        if (sender is FrameworkElement { DataContext: DocumentTab tab })
        {
            TryCloseTab(tab, true);
        }
    }

    private void TabLockButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: DocumentTab tab })
        {
            ToggleLock(tab);
        }
    }

    /// <summary>
    /// イベント送信元の要素から、その位置にあるタブを求める。
    /// </summary>
    private DocumentTab GetTabFromElement(object source)
    {
        if (source is not DependencyObject element)
        {
            return null;
        }

        // ContainerFromElement finds the TabStrip item that contains the element, or null when the
        // element is on empty strip space or outside it, so callers must handle null.
        var item = ItemsControl.ContainerFromElement(TabStrip, element) as ListBoxItem;
        return item?.DataContext as DocumentTab;
    }

    /// <summary>
    /// ホイールクリックでタブを閉じる。
    /// </summary>
    private void TabStrip_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Middle)
        {
            return;
        }

        var tab = GetTabFromElement(e.OriginalSource);
        if (tab != null)
        {
            TryCloseTab(tab, true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// ボタンの上で起きたのかを調べる（ダブルクリックのロック切り替えを避けるため）。
    /// ビジュアルツリーに無い要素は論理ツリーで遡る。
    /// </summary>
    private static bool IsInsideButton(object source)
    {
        DependencyObject element = source as DependencyObject;
        // Stops at the first ListBoxItem, so only buttons inside the tab or group item count; a
        // button in an ancestor above the item is not reached.
        while (element != null && element is not ListBoxItem)
        {
            if (element is ButtonBase)
            {
                return true;
            }
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so text elements such as
            // a Run are climbed through the logical tree instead.
            element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return false;
    }

    /// <summary>
    /// ダブルクリックでロックを切り替える。
    /// </summary>
    private void TabStrip_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks on the close or lock button are ignored so that clicking a button twice
        // does not also toggle the lock.
        if (e.ChangedButton != MouseButton.Left || IsInsideButton(e.OriginalSource))
        {
            return;
        }

        var tab = GetTabFromElement(e.OriginalSource);
        if (tab != null)
        {
            ToggleLock(tab);
            e.Handled = true;
        }
    }

    // --- タブのドラッグ移動 ---

    private void TabStrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared first so a press on a button or on empty space never leaves an earlier tab armed
        // for dragging.
        _dragTab = null;

        // 閉じる／ロックのボタンでドラッグを始めない
        if (IsInsideButton(e.OriginalSource))
        {
            return;
        }

        _dragTab = GetTabFromElement(e.OriginalSource);
        _dragStartPoint = e.GetPosition(this);
    }

    private void TabStrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragTab = null;
    }

    private void TabStrip_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // Only a tab armed by the preceding left-button press can start a drag, and only while the
        // button is still held.
        if (_dragTab == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var delta = e.GetPosition(this) - _dragStartPoint;
        // The drag starts only when the pointer has moved at least the system distance on one
        // axis; e.g. moving 2 px right and 1 px down with 4 px thresholds does nothing yet.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var dragging = _dragTab;
        // Cleared before DoDragDrop because that call blocks until the drop ends, so a later mouse
        // move cannot start a second drag.
        _dragTab = null;
        DragDrop.DoDragDrop(TabStrip, new DataObject(TabDragFormat, dragging), DragDropEffects.Move);
        // Runs after DoDragDrop returns, so the drop line is removed whether the drag ended in a
        // drop or was cancelled.
        HideTabDropLine();
    }

    private void TabStrip_DragOver(object sender, DragEventArgs e)
    {
        // Only data in TabDragFormat is accepted as a move; other drags show the no-drop effect.
        e.Effects = e.Data.GetDataPresent(TabDragFormat) ? DragDropEffects.Move : DragDropEffects.None;

        var pos = e.GetPosition(TabStrip);
        // スクロールした場合は位置から、そうでなければ元の要素から挿入先のタブを求める
        var scrolled = AutoScrollTabBox(TabStrip, pos, isHorizontal: !_useMultiRowTabs);
        // When the strip auto-scrolled, the original source element may no longer be under the
        // pointer, so the target is found by hit-testing the position instead.
        if (e.Data.GetData(TabDragFormat) is DocumentTab dragTab)
        {
            var target = scrolled
                ? HitTestTab(TabStrip, pos)
                : GetTabFromElement(e.OriginalSource);
            ShowTabDropLine(TabStrip, dragTab, target, true);
        }

        e.Handled = true;
    }

    private void TabStrip_DragLeave(object sender, DragEventArgs e)
    {
        HideTabDropLineWhenLeaving(TabStrip, e);
    }

    private void TabStrip_Drop(object sender, DragEventArgs e)
    {
        HideTabDropLine();
        if (e.Data.GetData(TabDragFormat) is not DocumentTab dragTab)
        {
            return;
        }

        // The target is hit-tested from the drop position; it may be null when dropped on empty
        // space, which DropTab receives as is.
        DropTab(dragTab, HitTestTab(TabStrip, e.GetPosition(TabStrip)));
        e.Handled = true;
    }

    // --- コンテキストメニュー ---

    private void TabStrip_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 右クリックしたタブを記録しておく
        _contextTab = GetTabFromElement(e.OriginalSource);
    }

    /// <summary>
    /// _contextTab was set by the right-button press, so a null value means the click was on empty
    /// strip space.
    /// </summary>
    private void TabStrip_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (_contextTab == null)
        {
            // Marking the event handled suppresses the context menu.
            e.Handled = true; // 空きスペースではメニューを出さない
        }
    }

    private void TabContextLock_Click(object sender, RoutedEventArgs e)
    {
        if (_contextTab != null)
        {
            ToggleLock(_contextTab);
        }
    }


    private void TabContextClose_Click(object sender, RoutedEventArgs e)
    {
        if (_contextTab != null)
        {
            TryCloseTab(_contextTab, true);
        }
    }

    private void TabContextCloseOthers_Click(object sender, RoutedEventArgs e)
    {
        if (_contextTab != null)
        {
            CloseOtherTabs(_contextTab);
        }
    }

    /// <summary>
    /// 表示中のタブがMarkdownファイルかどうかで装飾のオンオフを切り替える。
    /// </summary>
    private void ApplyFileKind()
    {
        var enable = FileTypes.IsMarkdown(ActiveTab?.FilePath);
        // Returns early when the Markdown state is unchanged, so switching between two files of
        // the same kind causes no redraw.
        if (_colorizer.IsEnabled == enable)
        {
            return;
        }

        _colorizer.IsEnabled = enable;
        Editor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// 設定ウィンドウを開く。OKなら各設定へ反映する。
    /// </summary>
    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Snapshot of the current settings; the dialog edits this copy and its values apply only
        // after OK.
        var values = new SettingsValues
        {
            EntriesText = FileTypes.EntriesText,
            MaxFileSizeMb = FileTypes.MaxFileSizeMb,
            AutoReloadExternalChanges = _isAutoReloadEnabled,
            CheckUpdateOnStartup = _checkUpdateOnStartup,
            RecentItemsLimit = _recentLimit,
            UseMultiRowTabs = _useMultiRowTabs,
            UseFixedTabWidth = _useFixedTabWidth,
            FixedTabWidth = _fixedTabWidth,
            TocMinLevel = TableOfContents.MinLevel,
            TocMaxLevel = TableOfContents.MaxLevel,
            ScrollSyncMode = _scrollSyncMode,
            FontFamily = _fontFamilyName,
            FontSize = _fontSize,
            HighlightMatchLines = _findPanel.HighlightMatchLines,
            ShowCaretLineUnderline = _caretGuide.ShowLineUnderline,
            ShowCaretColumnLine = _caretGuide.ShowColumnLine,
            CaretLineColorLight = _caretColors[0],
            CaretLineColorDark = _caretColors[1],
            CaretColumnColorLight = _caretColors[2],
            CaretColumnColorDark = _caretColors[3],
            SaveFormat = new SaveFormatOptions
            {
                TrimTrailingWhitespace = _saveFormat.TrimTrailingWhitespace,
                EnsureFinalNewline = _saveFormat.EnsureFinalNewline,
                CollapseBlankLines = _saveFormat.CollapseBlankLines,
                SurroundBlocksWithBlankLines = _saveFormat.SurroundBlocksWithBlankLines,
                UnifyLineEndings = _saveFormat.UnifyLineEndings
            }
        };
        FillIndentValues(values);

        var dialog = new SettingsWindow(values) { Owner = this };
        // ShowDialog returns a nullable bool; cancel or closing the window leaves every setting
        // untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var result = dialog.Result;
        FileTypes.Configure(result.EntriesText, result.MaxFileSizeMb);
        SetFontFamily(result.FontFamily);
        // Font size is reapplied only when it changed by more than 0.001, which avoids resetting
        // the status text and re-sending the preview style for an unchanged value.
        if (Math.Abs(result.FontSize - _fontSize) > 0.001)
        {
            SetFontSize(result.FontSize);
        }
        _findPanel.HighlightMatchLines = result.HighlightMatchLines;
        SetCaretGuides(result.ShowCaretLineUnderline, result.ShowCaretColumnLine);
        SetCaretColors(result.CaretLineColorLight, result.CaretLineColorDark, result.CaretColumnColorLight, result.CaretColumnColorDark);
        SetAutoReload(result.AutoReloadExternalChanges);
        _checkUpdateOnStartup = result.CheckUpdateOnStartup;
        SetScrollSyncMode(result.ScrollSyncMode);
        SetRecentLimit(result.RecentItemsLimit);
        SetTabWidth(result.UseFixedTabWidth, result.FixedTabWidth);
        SetTabLayout(result.UseMultiRowTabs);
        SetTocLevels(result.TocMinLevel, result.TocMaxLevel);
        SetIndent(result.IndentWithSpaces, result.IndentSize);
        SetWhitespaceMarks(result.ShowSpaceMarks, result.ShowFullWidthSpaceMarks, result.ShowTabMarks);
        // The save-format flags are copied one by one into the existing _saveFormat object rather
        // than replacing it.
        _saveFormat.TrimTrailingWhitespace = result.SaveFormat.TrimTrailingWhitespace;
        _saveFormat.EnsureFinalNewline = result.SaveFormat.EnsureFinalNewline;
        _saveFormat.CollapseBlankLines = result.SaveFormat.CollapseBlankLines;
        _saveFormat.SurroundBlocksWithBlankLines = result.SaveFormat.SurroundBlocksWithBlankLines;
        _saveFormat.UnifyLineEndings = result.SaveFormat.UnifyLineEndings;

        // 対象拡張子の変更を各グループのエクスプローラーに反映する
        foreach (var group in _groups)
        {
            // Explorers are reloaded with their expanded folders collected first, so a change to
            // the target extensions shows up without collapsing the tree; groups without a root
            // folder are skipped.
            if (group.RootFolder != null)
            {
                LoadExplorerRoot(group, group.RootFolder, CollectExpandedFolders(group));
            }
        }
        StatusText.Text = "設定を変更しました";
    }

    /// <summary>
    /// 起動時に最新バージョンを確認する（設定でオンの場合のみ）。
    /// 手動確認と同時に走らないよう、_isCheckingUpdate で重複を防ぐ。
    /// </summary>
    private async Task CheckUpdateOnStartupAsync()
    {
        // Skips silently when the option is off or a manual check is already running; the flag is
        // shared with CheckUpdateMenuItem_Click.
        if (!_checkUpdateOnStartup || _isCheckingUpdate)
        {
            return;
        }
        _isCheckingUpdate = true;
        UpdateCheckResult result;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the status bar and menu updates
            // afterwards require.
            result = await UpdateChecker.CheckAsync().ConfigureAwait(true);
        }
        finally
        {
            // The flag is reset in finally so an exception from the check cannot leave further
            // checks blocked.
            _isCheckingUpdate = false;
        }
        // At startup only a newer version is reported; up-to-date and failed results stay silent.
        if (result.Status == UpdateCheckStatus.NewVersionAvailable)
        {
            MarkUpdateAvailable(result);
        }
    }

    /// <summary>
    /// 新しい版があったことをステータスバーとメニューの見出しに出す（手動・起動時共通）。
    /// </summary>
    private void MarkUpdateAvailable(UpdateCheckResult result)
    {
        StatusText.Text = "新しいバージョン v" + result.LatestVersion
            + " があります(メニュー「その他」→「更新を確認」)";
        // The menu header keeps the version hint after the status text is replaced by later
        // messages.
        CheckUpdateMenuItem.Header = "更新を確認(_U)... (v" + result.LatestVersion + " あり)";
    }

    /// <summary>
    /// 更新を手動で確認する。確認中は重ねて実行せず、
    /// 確認結果画面を表示する。
    /// </summary>
    private async void CheckUpdateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_isCheckingUpdate)
        {
            return;
        }
        // The same flag as the startup check, so a manual click during a startup check is ignored.
        _isCheckingUpdate = true;
        StatusText.Text = "更新を確認しています...";
        UpdateCheckResult result;
        try
        {
            result = await UpdateChecker.CheckAsync().ConfigureAwait(true);
        }
        finally
        {
            _isCheckingUpdate = false;
        }

        switch (result.Status)
        {
            case UpdateCheckStatus.UpToDate:
                StatusText.Text = "最新版です(v" + result.CurrentVersion + ")";
                break;
            case UpdateCheckStatus.NewVersionAvailable:
                MarkUpdateAvailable(result);
                break;
            default:
                StatusText.Text = "更新を確認できませんでした";
                break;
        }

        // The result window opens for every status, including a failed check.
        var window = new UpdateWindow(result) { Owner = this };
        window.ShowDialog();
    }

    private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new AboutWindow { Owner = this };
        window.ShowDialog();
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // --- 共有スタイル ---

    /// <summary>
    /// アプリ全体のスタイルが参照する色（テーマの該当キー）を切り替える。
    /// </summary>
    private static void SetThemeResources(AppTheme theme)
    {
        // Replacing the application-level entries lets every DynamicResource reference to these
        // keys pick up the new brushes without touching individual controls.
        var resources = Application.Current.Resources;
        resources["ThemeEditorBackgroundBrush"] = theme.EditorBackground;
        resources["ThemeForegroundBrush"] = theme.Foreground;
        resources["ThemeLineNumberBrush"] = theme.LineNumber;
        resources["ThemeSidebarBackgroundBrush"] = theme.SidebarBackground;
        resources["ThemeTabBarBackgroundBrush"] = theme.TabBarBackground;
        resources["ThemeGroupBarBackgroundBrush"] = theme.GroupBarBackground;
        resources["ThemeBorderBrush"] = theme.Border;
        resources["ThemeMenuBackgroundBrush"] = theme.MenuBackground;
        resources["ThemePopupBackgroundBrush"] = theme.PopupBackground;
        resources["ThemeHoverBackgroundBrush"] = theme.HoverBackground;
        resources["ThemeSelectionBrush"] = theme.Selection;
        resources["ThemeScrollThumbBrush"] = theme.ScrollThumb;
        resources["ThemeScrollThumbHoverBrush"] = theme.ScrollThumbHover;
        resources["ThemeScrollArrowBrush"] = theme.ScrollArrow;
        resources["ThemeScrollArrowHoverBrush"] = theme.ScrollArrowHover;
        resources["ThemeStatusBarBackgroundBrush"] = theme.StatusBarBackground;
        resources["ThemeDisabledForegroundBrush"] = theme.DisabledForeground;
        resources["ThemeMissingForegroundBrush"] = theme.MissingForeground;
    }

    /// <summary>
    /// カーソル線の色を反映する（不正な値は既定色にする）。
    /// </summary>
    private void SetCaretColors(string lineLight, string lineDark, string columnLight, string columnDark)
    {
        // Slots 0 to 3 hold line-light, line-dark, column-light and column-dark; a value
        // CaretGuideColors.TryParse rejects is replaced by the matching default, which is also
        // what the settings dialog shows next time.
        _caretColors[0] = CaretGuideColors.TryParse(lineLight, out _) ? lineLight : "#FFB4B4B4";
        _caretColors[1] = CaretGuideColors.TryParse(lineDark, out _) ? lineDark : "#FF6A6A6A";
        _caretColors[2] = CaretGuideColors.TryParse(columnLight, out _) ? columnLight : "#33000000";
        _caretColors[3] = CaretGuideColors.TryParse(columnDark, out _) ? columnDark : "#33FFFFFF";
        _caretGuide.SetColors(_caretColors[0], _caretColors[1], _caretColors[2], _caretColors[3]);
        // Both editors receive the same four colors so the main and split editors stay consistent.
        _secondaryCaretGuide.SetColors(_caretColors[0], _caretColors[1], _caretColors[2], _caretColors[3]);
    }

    /// <summary>
    /// カーソル位置のガイド線の表示を反映する（メインと分割側の両エディタ）。
    /// </summary>
    private void SetCaretGuides(bool showLineUnderline, bool showColumnLine)
    {
        _caretGuide.ShowLineUnderline = showLineUnderline;
        _caretGuide.ShowColumnLine = showColumnLine;
        _secondaryCaretGuide.ShowLineUnderline = showLineUnderline;
        _secondaryCaretGuide.ShowColumnLine = showColumnLine;
    }

    private void ApplyTheme(AppTheme theme)
    {
        // Stored first because ApplyPreviewStyleAsync, started at the end, reads _theme.IsDark.
        _theme = theme;
        SetThemeResources(theme);
        ApplyWhitespaceTheme(theme);

        // 選択は外枠なし・角の丸みありで、テーマの選択色を使う（文字色はそのまま）。
        Editor.TextArea.SelectionBrush = theme.Selection;
        // Null border and foreground draw selections without an outline and keep the syntax colors
        // of the selected text.
        Editor.TextArea.SelectionBorder = null;
        Editor.TextArea.SelectionForeground = null;
        Editor.TextArea.SelectionCornerRadius = 1;
        _findPanel.SetTheme(theme.IsDark);
        _caretGuide.SetTheme(theme.IsDark);
        _colorizer.Palette = theme.Palette;

        // Redraw is needed so the new palette and selection brush show in text that is already
        // rendered.
        Editor.TextArea.TextView.Redraw();

        ApplySecondaryTheme(theme);

        // エクスプローラーの選択色はツリーごとに設定する
        foreach (var group in _groups)
        {
            // Each group's tree gets its own selection brushes, including trees of groups not
            // currently shown.
            ApplyExplorerSelectionBrushes(group.ExplorerTree);
        }
        ThemeLightMenuItem.IsChecked = !theme.IsDark;
        ThemeDarkMenuItem.IsChecked = theme.IsDark;

        // Fire-and-forget: the discarded task lets theme switching continue without waiting for
        // the preview script.
        _ = ApplyPreviewStyleAsync();
    }

    /// <summary>
    /// プレビューのテーマ（明暗・文字サイズ）をスタイルシートへの属性と変数で伝える。
    /// </summary>
    private async Task ApplyPreviewStyleAsync()
    {
        // Before the preview is ready nothing is sent.
        if (!_isPreviewReady)
        {
            return;
        }

        // Invariant culture keeps the decimal point as '.' for CSS; "0.##" drops trailing zeros,
        // e.g. 14 becomes "14" and 13.333 becomes "13.33".
        var size = _fontSize.ToString("0.##", CultureInfo.InvariantCulture);
        // The script sets a data-theme attribute of "dark" or "light" on the root element and a
        // --font-size custom property in px.
        var script = "document.documentElement.setAttribute('data-theme', '"
            + (_theme.IsDark ? "dark" : "light") + "');"
            + "document.documentElement.style.setProperty('--font-size', '" + size + "px');";
        await Preview.CoreWebView2.ExecuteScriptAsync(script);
    }

    // --- 文字サイズメニュー ---

    /// <summary>
    /// 表示メニューにサイズ候補を並べる。
    /// </summary>
    private void PopulateFontSizeMenu()
    {
        foreach (var choice in FontSizeChoices)
        {
            var item = new MenuItem
            {
                Header = choice.ToString(CultureInfo.InvariantCulture),
                Tag = choice
            };
            item.Click += FontSizeMenuItem_Click;
            FontSizeMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// 文字サイズを範囲内に収め、両エディタとプレビューへ反映する。
    /// </summary>
    private void SetFontSize(double size)
    {
        // Every size change passes through here; values are clamped to 8 through MaxFontSize, so
        // decreasing from 8 stays at 8.
        _fontSize = Math.Clamp(size, 8.0, MaxFontSize);
        Editor.FontSize = _fontSize;
        SecondaryEditor.FontSize = _fontSize;

        // 候補に無いサイズのときは何も選択されていない表示にする
        var rounded = (int)Math.Round(_fontSize);
        foreach (var item in FontSizeMenu.Items.OfType<MenuItem>())
        {
            if (item.Tag is int value)
            {
                item.IsChecked = value == rounded;
            }
        }

        // The preview follows the editor size through the --font-size variable.
        _ = ApplyPreviewStyleAsync();
        // The status text uses the current culture, unlike the invariant format sent to the
        // preview.
        StatusText.Text = "フォントサイズ: " + _fontSize.ToString("0.##", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// エディタと分割側のエディタのフォント名を切り替える。
    /// 空のときは既定のフォントにする。
    /// </summary>
    private void SetFontFamily(string name)
    {
        // A blank name falls back to a comma-separated list, which WPF treats as a primary font
        // with a fallback.
        _fontFamilyName = string.IsNullOrWhiteSpace(name) ? "Consolas, BIZ UDGothic" : name.Trim();
        var family = new FontFamily(_fontFamilyName);
        Editor.FontFamily = family;
        SecondaryEditor.FontFamily = family;
    }

    private void ThemeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string name })
        {
            // The menu item's string Tag names the theme passed to AppTheme.FromName.
            ApplyTheme(AppTheme.FromName(name));
        }
    }

    private void FontSizeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: int size })
        {
            SetFontSize(size);
        }
    }

    // --- 文字サイズの変更（キーバインド・ホイール） ---

    private void IncreaseFontSizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Steps of one point; SetFontSize clamps the result to its range.
        SetFontSize(_fontSize + 1);
    }

    private void DecreaseFontSizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SetFontSize(_fontSize - 1);
    }

    private void ResetFontSizeCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Reset goes through SetFontSize so the menu check marks, preview and status update as
        // well.
        SetFontSize(DefaultFontSize);
    }

    /// <summary>
    /// Ctrl + ホイールでエディタの文字サイズを変える（Ctrl+= / Ctrl+- と同じ動き）。
    /// エディタの上にマウスがあるときだけ効く。
    /// </summary>
    private void MainWindow_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Requires exactly Control, so Ctrl+Shift+wheel is not caught, and only while the mouse is
        // over the main editor.
        if (Keyboard.Modifiers != ModifierKeys.Control || !Editor.IsMouseOver)
        {
            return;
        }
        // Only the sign of Delta is used, so each wheel event changes the size by one point
        // regardless of its magnitude.
        SetFontSize(_fontSize + (e.Delta > 0 ? 1 : -1));
        // Marking the preview event handled keeps the editor from also scrolling.
        e.Handled = true;
    }
}

/// <summary>
/// グループの作成・切り替え・閉じる・ドラッグの処理。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// 新しいグループを作る。フォルダを指定した場合は、そのフォルダを表示する。
    /// </summary>
    private TabGroup CreateGroup(string name, string folder, IEnumerable<string> expandedFolders = null)
    {
        // A null name yields a generated name from the pre-incremented counter, e.g. "グループ 3" when
        // the counter was 2; the second argument is true only for an explicit name.
        var group = new TabGroup(name ?? "グループ " + ++_groupCounter, name != null, CreateExplorerTree());
        // 直前のグループの表示状態を引き継ぐ
        var previous = ActiveGroup;
        if (previous != null)
        {
            // The previous group's outline ratio is captured first so the new group copies its
            // current value.
            CaptureOutlineRatio(previous);
            group.IsExplorerVisible = previous.IsExplorerVisible;
            group.IsOutlineVisible = previous.IsOutlineVisible;
            group.IsTabListVisible = previous.IsTabListVisible;
            group.OutlineRatio = previous.OutlineRatio;
        }
        _groups.Add(group);

        // アクティブなグループのタブが増減したら分割側の表示を更新する
        group.Tabs.CollectionChanged += (sender, e) =>
        {
            if (group == ActiveGroup)
            {
                RefreshSecondary();
            }
        };

        // Selecting the new group happens before the folder loads, so the explorer is loaded into
        // a group that is already active.
        GroupStrip.SelectedItem = group;
        if (folder != null)
        {
            LoadExplorerRoot(group, folder, expandedFolders); // 保存した開閉状態を復元する
        }
        return group;
    }

    /// <summary>
    /// 新しいグループを作り、空のタブを1つ開いた状態にする。
    /// </summary>
    private void AddNewGroup()
    {
        // CreateGroup has already selected the new group when AddNewTab runs.
        CreateGroup(null, null);
        AddNewTab();
    }

    /// <summary>
    /// タブを、その所属グループごと選択する。
    /// </summary>
    private void ActivateTab(DocumentTab tab)
    {
        // タブの所属グループを探す
        var group = _groups.FirstOrDefault(g => g.Tabs.Contains(tab));
        // A tab that belongs to no group is ignored.
        if (group == null)
        {
            return;
        }
        // The group is switched first so TabStrip is bound to that group's tabs when the tab is
        // selected.
        if (group != ActiveGroup)
        {
            GroupStrip.SelectedItem = group;
        }
        TabStrip.SelectedItem = tab;
    }

    private void GroupStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // サイドバーの比はグループごとに保存しているので、離れるグループの比を控える
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is TabGroup leaving)
        {
            // Saved before switching, because the sidebar layout is applied from the newly
            // selected group's stored ratio.
            CaptureOutlineRatio(leaving);
        }

        var group = ActiveGroup;
        if (group == null)
        {
            return;
        }
        // The tab strip and explorer host are rebound to the active group's own collections and
        // tree.
        TabStrip.ItemsSource = group.Tabs;
        ExplorerHost.Child = group.ExplorerTree;
        UpdateExplorerHeader();
        ApplySidebarLayout(restoreSize: false);
        ApplySplitLayout(group);

        // 自動再読み込みが有効ならフォルダ内の変更も確認する
        if (_isAutoReloadEnabled)
        {
            CheckExplorerChanges();
        }

        // 前回選んでいたタブを選び直し、無ければ先頭のタブを選ぶ
        if (group.SelectedTab != null && group.Tabs.Contains(group.SelectedTab))
        {
            TabStrip.SelectedItem = group.SelectedTab;
        }
        else if (group.Tabs.Count > 0)
        {
            TabStrip.SelectedItem = group.Tabs[0];
        }
    }

    /// <summary>
    /// グループを閉じる。開いているタブは通常のルールで保存・破棄の確認をとる。
    /// </summary>
    private bool TryCloseGroup(TabGroup group, bool notifyLocked)
    {
        // Only tabs with a file or unsaved changes count, so a group holding just clean untitled
        // tabs closes without the first prompt.
        var fileTabs = group.Tabs
            .Where(t => t.FilePath != null || t.IsDirty)
            .ToList();
        if (fileTabs.Count > 0)
        {
            var lockedCount = fileTabs.Count(t => t.IsLocked);
            var ask = "グループ「" + group.Name + "」を閉じますか？\n開いているタブ("
                + fileTabs.Count + "個)も閉じます。";
            // Unlike closing all tabs, closing a group also closes locked tabs, so the prompt says
            // so.
            if (lockedCount > 0)
            {
                ask += "\nロック中のタブも閉じます。";
            }
            // No is the default button, so pressing Enter keeps the group.
            if (MessageBox.Show(this, ask, "IxviNor",
                    MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return false;
            }
        }

        foreach (var tab in group.Tabs.ToList())
        {
            // Each tab gets its own save or discard prompt; a false result returns immediately and
            // the group stays open.
            if (!ConfirmSaveTab(tab))
            {
                return false;
            }
        }

        var index = _groups.IndexOf(group);
        var wasActive = group == ActiveGroup;
        _groups.Remove(group);
        // At least one group always exists: closing the last one creates a fresh group with an
        // empty tab.
        if (_groups.Count == 0)
        {
            AddNewGroup();
        }
        else if (wasActive)
        {
            // The group at the removed index takes over, or the new last one; e.g. closing index 2
            // of 3 selects Math.Min(2, 1) = 1.
            GroupStrip.SelectedItem = _groups[Math.Min(index, _groups.Count - 1)];
        }
        return true;
    }

    /// <summary>
    /// グループ名を入力して変更する。
    /// </summary>
    private void RenameGroup(TabGroup group)
    {
        var dialog = new InputDialog("グループ名の変更", "グループ名:", group.Name, -1) { Owner = this, Icon = Icon };
        // Cancelling or entering only whitespace keeps the current name.
        if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value))
        {
            return;
        }
        group.Name = dialog.Value.Trim();
        // フォルダから決まった名前との区別に使う。
        group.IsNameCustom = true;
    }

    private void NewGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        AddNewGroup();
    }

    private void CloseGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveGroup != null)
        {
            TryCloseGroup(ActiveGroup, true);
        }
    }

    private void RenameGroupCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveGroup != null)
        {
            RenameGroup(ActiveGroup);
        }
    }

    private void NewGroupButton_Click(object sender, RoutedEventArgs e)
    {
        AddNewGroup();
    }

    private void GroupCloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TabGroup group })
        {
            TryCloseGroup(group, true);
        }
    }

    private TabGroup GetGroupFromElement(object source)
    {
        if (source is not DependencyObject element)
        {
            return null;
        }
        // Same lookup as GetTabFromElement, applied to GroupStrip items.
        var item = ItemsControl.ContainerFromElement(GroupStrip, element) as ListBoxItem;
        return item?.DataContext as TabGroup;
    }

    private void GroupStrip_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a group's close button must not also open the rename dialog.
        if (e.ChangedButton != MouseButton.Left || IsInsideButton(e.OriginalSource))
        {
            return;
        }
        var group = GetGroupFromElement(e.OriginalSource);
        if (group != null)
        {
            RenameGroup(group);
            e.Handled = true;
        }
    }

    // グループのドラッグ移動

    private void GroupStrip_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Cleared first, as with tabs, so a press on a button or empty space leaves nothing armed.
        _dragGroup = null;
        if (IsInsideButton(e.OriginalSource))
        {
            return;
        }
        _dragGroup = GetGroupFromElement(e.OriginalSource);
        _dragStartPoint = e.GetPosition(this);
    }

    private void GroupStrip_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragGroup = null;
    }

    private void GroupStrip_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragGroup == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var delta = e.GetPosition(this) - _dragStartPoint;
        // Same system drag-distance threshold as tab dragging, measured from the shared
        // _dragStartPoint.
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var dragging = _dragGroup;
        // Cleared before the blocking DoDragDrop so further mouse moves cannot start a second
        // drag.
        _dragGroup = null;
        DragDrop.DoDragDrop(GroupStrip, new DataObject(GroupDragFormat, dragging), DragDropEffects.Move);
    }

    private void GroupStrip_DragOver(object sender, DragEventArgs e)
    {
        // Only group data is accepted as a move; this handler shows no drop line, unlike the tab
        // strip.
        e.Effects = e.Data.GetDataPresent(GroupDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }
}
