/*
 * Editor-side handlers of the main window. Key input on the main editor is checked in a fixed
 * order: F3, then Escape, then registered shortcuts, then the Markdown-only Enter and Ctrl+V.
 * Editor actions all go through RunEditorAction, which writes to the status bar. Word wrap,
 * whitespace marks and indentation are applied to both Editor and SecondaryEditor so the two views
 * match. Find commands open the shared find panel. Folder search uses a single GrepWindow, which
 * calls back here to open a file at a line, ask about unsaved tabs and reload replaced files.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;

namespace IxviNor;

/// <summary>
/// 編集欄のキー操作・Markdown メニュー・折り返し・空白記号・インデント・検索の処理。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// There is at most one folder-search window at a time. Its Closed handler resets this to null,
    /// so the next command creates a new one.
    /// </summary>
    private GrepWindow? _grepWindow;

    /// <summary>
    /// 編集用のショートカット、検索の F3 / Esc、リストの継続(Enter)、画像の貼り付け(Ctrl+V)。
    /// </summary>
    private void Editor_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt
        // combinations would otherwise never match.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var isMarkdown = ActiveTab != null && FileTypes.IsMarkdown(ActiveTab.FilePath);

        // Matches F3 alone or Shift+F3 only. Ctrl+F3 and other combinations fall through to the
        // later checks.
        if (key == Key.F3 && (modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
        {
            if (modifiers == ModifierKeys.Shift)
            {
                _findPanel.FindPrevious();
            }
            else
            {
                _findPanel.FindNext();
            }
            e.Handled = true;
            return;
        }

        // Escape is consumed only while the find panel is open. Otherwise it reaches the editor as
        // usual.
        if (key == Key.Escape && modifiers == ModifierKeys.None && _findPanel.IsOpen)
        {
            _findPanel.Close();
            e.Handled = true;
            return;
        }

        // Registered shortcuts are checked before the Markdown Enter and Ctrl+V handling, so a
        // shortcut bound to those keys takes precedence.
        if (EditorActions.FindShortcut(key, modifiers) is { } action)
        {
            RunEditorAction(action);
            e.Handled = true;
            return;
        }

        if (key == Key.Enter && modifiers == ModifierKeys.None && isMarkdown)
        {
            // The event is handled only when a list was continued. Otherwise the editor processes
            // Enter normally.
            e.Handled = MarkdownEditing.TryContinueList(Editor);
        }
        else if (key == Key.V && modifiers == ModifierKeys.Control && isMarkdown)
        {
            // This follows the same rule: a false result lets the normal paste run. The callback
            // sends any message to the status bar.
            e.Handled = MarkdownEditing.TryPasteImage(Editor, ActiveTab?.FilePath, message => StatusText.Text = message);
        }
    }

    /// <summary>
    /// 選択範囲の上で * _ ` ~ [ ( を打つと、選択範囲をその記号で囲む。
    /// </summary>
    private void Editor_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // When the selection is wrapped, the typed character is swallowed so it does not also
        // replace the selection.
        if (ActiveTab != null && FileTypes.IsMarkdown(ActiveTab.FilePath) && MarkdownEditing.TryWrapSelection(Editor, e.Text))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Markdown メニューに編集用の機能を並べる。
    /// </summary>
    private void BuildEditorMenus()
    {
        // Cleared first, so building the menu again does not duplicate the items.
        MarkdownMenu.Items.Clear();
        foreach (var item in EditorActions.BuildMenuItems(RunEditorAction))
        {
            MarkdownMenu.Items.Add(item);
        }
    }

    /// <summary>
    /// 編集用の機能を実行し、失敗したときはその理由をステータスバーに出す。
    /// </summary>
    private void RunEditorAction(EditorAction action)
    {
        if (ActiveTab == null)
        {
            return;
        }

        var message = action.Run(Editor);
        // A null result means success and shows "<header> has run". Any non-null string is shown
        // as returned.
        StatusText.Text = message ?? action.Header + "を実行しました";
        // Returns focus to the editor, for example after the action was picked from the menu.
        Editor.Focus();
    }

    /// <summary>
    /// 右端での折り返しを両エディタに反映する。
    /// </summary>
    private void SetWordWrap(bool enabled)
    {
        Editor.WordWrap = enabled;
        SecondaryEditor.WordWrap = enabled;
        // Keeps the menu check mark in step. The toggle command reads Editor.WordWrap as the
        // current state.
        WordWrapMenuItem.IsChecked = enabled;
    }

    private void ToggleWordWrapCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        SetWordWrap(!Editor.WordWrap);
    }

    /// <summary>
    /// 全角スペースの枠を描くレンダラーを両エディタに登録する。
    /// </summary>
    private void InitializeWhitespaceMarks()
    {
        // Each editor gets its own renderer object, and the setters below always change both
        // together.
        Editor.TextArea.TextView.BackgroundRenderers.Add(_fullWidthSpaces);
        SecondaryEditor.TextArea.TextView.BackgroundRenderers.Add(_secondaryFullWidthSpaces);
    }

    /// <summary>
    /// 空白・全角スペース・タブの記号の表示を両エディタに反映する。
    /// </summary>
    private void SetWhitespaceMarks(bool spaces, bool fullWidthSpaces, bool tabs)
    {
        foreach (var editor in new[] { Editor, SecondaryEditor })
        {
            editor.Options.ShowSpaces = spaces;
            editor.Options.ShowTabs = tabs;
        }
        _fullWidthSpaces.IsEnabled = fullWidthSpaces;
        _secondaryFullWidthSpaces.IsEnabled = fullWidthSpaces;
        // Redrawn so the changed options and renderer flags show immediately.
        Editor.TextArea.TextView.Redraw();
        SecondaryEditor.TextArea.TextView.Redraw();
    }

    /// <summary>
    /// 全角スペースの枠の色をテーマに合わせる。
    /// </summary>
    private void ApplyWhitespaceTheme(AppTheme theme)
    {
        _fullWidthSpaces.SetBorder(theme.LineNumber);
        _secondaryFullWidthSpaces.SetBorder(theme.LineNumber);
    }

    private void LoadIndentSettings(AppSettings settings)
    {
        SetIndent(settings.IndentWithSpaces, settings.IndentSize);
        SetWhitespaceMarks(settings.ShowSpaceMarks, settings.ShowFullWidthSpaceMarks, settings.ShowTabMarks);
    }

    /// <summary>
    /// 設定画面に渡す値のうち、インデントと空白記号の分を埋める。
    /// </summary>
    private void FillIndentValues(SettingsValues values)
    {
        // Values are read from the main Editor only, which is enough because SetIndent and
        // SetWhitespaceMarks keep SecondaryEditor identical.
        values.IndentWithSpaces = Editor.Options.ConvertTabsToSpaces;
        values.IndentSize = _indentSize;
        values.ShowSpaceMarks = Editor.Options.ShowSpaces;
        values.ShowFullWidthSpaceMarks = _fullWidthSpaces.IsEnabled;
        values.ShowTabMarks = Editor.Options.ShowTabs;
    }

    /// <summary>
    /// インデントの文字(空白かタブか)と幅を両エディタに反映する。幅は 1〜16 に収める。
    /// </summary>
    private void SetIndent(bool useSpaces, int size)
    {
        // For example, 0 becomes 1 and 20 becomes 16. The clamped value is stored, so
        // FillIndentValues reports what was actually applied.
        _indentSize = Math.Clamp(size, 1, 16);
        foreach (var editor in new[] { Editor, SecondaryEditor })
        {
            editor.Options.ConvertTabsToSpaces = useSpaces;
            editor.Options.IndentationSize = _indentSize;
        }
    }

    private void LoadSaveFormatSettings(AppSettings settings)
    {
        _saveFormat.TrimTrailingWhitespace = settings.SaveTrimTrailingWhitespace;
        _saveFormat.EnsureFinalNewline = settings.SaveEnsureFinalNewline;
        _saveFormat.CollapseBlankLines = settings.SaveCollapseBlankLines;
        _saveFormat.SurroundBlocksWithBlankLines = settings.SaveSurroundBlocksWithBlankLines;
        _saveFormat.UnifyLineEndings = settings.SaveUnifyLineEndings;
    }

    // --- 検索・置換 ---

    private void FindCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab != null)
        {
            _findPanel.Open(replaceMode: false);
        }
    }

    private void ReplaceCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        if (ActiveTab != null)
        {
            _findPanel.Open(replaceMode: true);
        }
    }

    private void FindInFilesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        ShowGrepWindow(showReplace: false);
    }

    private void ReplaceInFilesCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        ShowGrepWindow(showReplace: true);
    }

    /// <summary>
    /// フォルダ内の検索・置換の画面を開く(開いていれば前に出す)。対象はグループのフォルダ、
    /// 検索語は1行の選択文字列。
    /// </summary>
    private void ShowGrepWindow(bool showReplace)
    {
        var selected = Editor.SelectedText;
        // A selection spanning lines is dropped, so the search term is always a single line.
        // Without a selection it is empty.
        var searchText = selected.IndexOfAny(['\r', '\n']) < 0 ? selected : string.Empty;
        if (_grepWindow != null)
        {
            // An already open window keeps its current term unless there is a non-empty
            // single-line selection.
            if (searchText.Length > 0)
            {
                _grepWindow.SetSearchText(searchText);
            }
            if (showReplace)
            {
                _grepWindow.ShowReplace();
            }
            _grepWindow.Activate();
            return;
        }

        var activePath = ActiveTab?.FilePath;
        // The search folder is the group's root folder, else the active file's directory, else an
        // empty string.
        var folder = ActiveGroup?.RootFolder
            ?? (activePath != null ? Path.GetDirectoryName(activePath) : null)
            ?? string.Empty;
        _grepWindow = new GrepWindow(OpenFileAtLine, IsOpenWithUnsavedChanges, ReloadReplacedFiles, folder, searchText, showReplace)
        {
            Owner = this
        };
        _grepWindow.Closed += (_, _) => _grepWindow = null;
        _grepWindow.Show();
    }

    /// <summary>
    /// 検索結果のファイルを開き、その行へ移動する。
    /// </summary>
    private void OpenFileAtLine(string path, int line)
    {
        if (OpenFile(path) == null)
        {
            return;
        }

        var document = Editor.Document;
        var target = Math.Clamp(line, 1, document.LineCount);
        Editor.CaretOffset = document.GetLineByNumber(target).Offset;
        Editor.ScrollTo(target, 1);
        Activate();
        Editor.Focus();
    }

    private bool IsOpenWithUnsavedChanges(string path)
    {
        // Checks every tab in every group, comparing paths case-insensitively. A single dirty tab
        // with that path is enough.
        return _groups.SelectMany(g => g.Tabs)
            .Any(t => t.IsDirty && string.Equals(t.FilePath, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// フォルダ内の置換で書き換わったファイルのうち、開いているものを読み込み直す。
    /// </summary>
    private void ReloadReplacedFiles(IReadOnlyCollection<string> paths)
    {
        // The matches are collected into a list before any reload, so the query is not
        // re-evaluated while tabs are being reloaded.
        var tabs = _groups.SelectMany(g => g.Tabs)
            .Where(t => t.FilePath != null && paths.Contains(t.FilePath, StringComparer.OrdinalIgnoreCase))
            .ToList();
        foreach (var tab in tabs)
        {
            ReloadTab(tab);
        }
    }

    /// <summary>
    /// 要素自身またはその中で最初に見つかるスクロールビューアーを返す。
    /// </summary>
    private ScrollViewer? FindScrollViewer(DependencyObject element)
    {
        if (element is ScrollViewer viewer)
        {
            return viewer;
        }

        // Searches depth-first in child order and returns the first ScrollViewer found, or null
        // when there is none.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            if (FindScrollViewer(VisualTreeHelper.GetChild(element, i)) is { } found)
            {
                return found;
            }
        }
        return null;
    }
}
