/*
 * Drives the split view beside the main editor, the sidebar arrangement and the Markdown outline.
 * Each TabGroup stores its own split settings, sidebar visibility and ratios. ApplySplitLayout and
 * ApplySidebarLayout copy these onto the shared grid rows, columns and menu checks, and splitter
 * positions are captured back into the group after a drag or before the layout is rebuilt. The
 * outline comes from CollectHeadings, a line-by-line scan that follows enough CommonMark block
 * rules (fences, HTML blocks, paragraphs, quotes and lists) to find ATX and Setext headings
 * without a full parse. MakeHeadingSlug uses Markdig itself to produce the heading IDs.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using Markdig;
using Markdig.Helpers;
using Markdig.Renderers;
using Markdig.Syntax;

namespace IxviNor;

/// <summary>
/// 分割表示(プレビュー / 2つ目の編集欄)、サイドバーの配置、アウトライン。
/// </summary>
public partial class MainWindow
{
    /// <summary>ATX 見出し(0〜3 個の空白、1〜6 個の #、空白かタブか行末)。</summary>
    private static readonly Regex AtxHeadingPattern = new(@"^ {0,3}(#{1,6})(?:[ \t]+(.*))?$", RegexOptions.Compiled);

    /// <summary>ATX 見出しの閉じの #(前に空白が要る)。</summary>
    private static readonly Regex AtxClosingPattern = new(@"(?:^|[ \t])#+$", RegexOptions.Compiled);

    /// <summary>Setext 見出しの下線(=== は見出し 1、--- は見出し 2)。</summary>
    private static readonly Regex SetextUnderlinePattern = new(@"^ {0,3}(?:=+|-+)[ \t]*$", RegexOptions.Compiled);

    /// <summary>コードブロックの囲み(``` または ~~~)。</summary>
    private static readonly Regex FencePattern = new(@"^ {0,3}(`{3,}|~{3,})(.*)$", RegexOptions.Compiled);

    /// <summary>区切り線(*** / ___ / ---)。</summary>
    private static readonly Regex ThematicBreakPattern = new(@"^ {0,3}([-*_])(?:[ \t]*\1){2,}[ \t]*$", RegexOptions.Compiled);

    /// <summary>引用やリスト項目の始まり。後に続く行は段落ではない。</summary>
    private static readonly Regex ContainerStartPattern = new(@"^ {0,3}(?:>|(?:[-+*]|\d{1,9}[.)])(?:[ \t]|$))", RegexOptions.Compiled);

    /// <summary>段落の途中に来て段落を終わらせる引用やリスト項目(番号付きは 1 から、空の項目は除く)。</summary>
    private static readonly Regex ContainerInterruptPattern = new(@"^ {0,3}(?:>|(?:[-+*]|1[.)])[ \t]+\S)", RegexOptions.Compiled);

    /// <summary>
    /// 段落を終わらせる HTML ブロックの始まり: コメント、script / pre / style / textarea(閉じタグまで)、
    /// ブロック要素のタグ(空行まで)。
    /// </summary>
    private static readonly Regex HtmlBlockPattern = new(
        @"^ {0,3}(?:(?<comment><!--)|<(?<raw>script|pre|style|textarea)(?:[\s>]|$)|</?(?:address|article|aside|blockquote|body|caption|center|col|colgroup|dd|details|dialog|div|dl|dt|fieldset|figcaption|figure|footer|form|h[1-6]|head|header|hr|html|iframe|legend|li|main|menu|nav|ol|p|section|summary|table|tbody|td|tfoot|th|thead|title|tr|ul)(?:[\s/>]|$))",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>見出しの ID を求めるための解析(プレビューと同じ拡張。行番号の属性は要らない)。</summary>
    private static readonly MarkdownPipeline HeadingPipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseEmojiAndSmiley(true)
        .Build();

    /// <summary>ほかのパネルと並べるときのタブ一覧の高さの上限(MainWindow.xaml と同じ)。</summary>
    private const double TabListMaxHeight = 300;

    /// <summary>2つ目の編集欄の Markdown の色付け。</summary>
    private readonly MarkdownColorizer _secondaryColorizer = new();

    /// <summary>サイドバーが今表示している配置のグループ。</summary>
    private TabGroup? _sidebarGroup;

    // --- 分割表示 ---

    private void TogglePreviewCommand_Executed(object sender, ExecutedRoutedEventArgs e)
    {
        // Only visibility is toggled; the mode, orientation and ratio stored in the group are
        // kept.
        if (ActiveGroup is not { } group)
        {
            return;
        }
        group.IsSecondaryVisible = !group.IsSecondaryVisible;
        ApplySplitLayout(group);
    }

    /// <summary>
    /// 2つ目の編集欄を用意する。コンストラクタの途中で呼ばれるので、検索パネルやカーソル線にはまだ触れない。
    /// </summary>
    private void InitializeSecondaryEditor()
    {
        // The colorizer is attached once and later switched on or off through IsEnabled by
        // RefreshSecondary, rather than being added and removed.
        SecondaryEditor.TextArea.TextView.LineTransformers.Add(_secondaryColorizer);
        SplitSplitter.DragCompleted += SplitSplitter_DragCompleted;
    }

    /// <summary>
    /// 分割の境界を動かしたら、編集欄の占める比をグループに覚える。
    /// </summary>
    private void SplitSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }

        double editor, secondary;
        // Which pair of sizes is read depends on the orientation. For example, side by side at 600
        // and 400 pixels stores 0.6, which ApplySplitLayout turns back into star sizes 0.6 and
        // 0.4.
        if (group.Orientation == SplitOrientation.SideBySide)
        {
            editor = EditorColumn.ActualWidth;
            secondary = SecondaryColumn.ActualWidth;
        }
        else
        {
            editor = EditorRow.ActualHeight;
            secondary = SecondaryRow.ActualHeight;
        }
        group.EditorWidthRatio = editor / (editor + secondary);
    }

    /// <summary>
    /// 2つ目の編集欄に、固定したタブ(無ければ表示中のタブ)の文書を出す。プレビューは常に表示中のタブを映す。
    /// </summary>
    private void RefreshSecondary()
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }

        // 固定したタブが閉じられたり別のグループへ移ったりしたら、固定を外す
        if (group.PinnedTab != null && !group.Tabs.Contains(group.PinnedTab))
        {
            group.PinnedTab = null;
        }
        PinTabMenuItem.IsChecked = group.PinnedTab != null;

        // In preview mode the second editor's document is left alone.
        if (group.SecondaryMode != SecondaryMode.Editor)
        {
            return;
        }

        // A pinned tab takes priority. Otherwise the second editor shows the same TextDocument as
        // the main editor, so edits in either view appear in both.
        var tab = group.PinnedTab ?? ActiveTab;
        var document = tab?.Document ?? _emptyDocument;
        // The document is reassigned only when it differs from the one already shown.
        if (!ReferenceEquals(SecondaryEditor.Document, document))
        {
            SecondaryEditor.Document = document;
        }
        SecondaryEditor.IsEnabled = tab != null;

        var enable = FileTypes.IsMarkdown(tab?.FilePath);
        // A redraw is forced only when the colorizer state actually flips, so lines already drawn
        // pick up the change.
        if (_secondaryColorizer.IsEnabled != enable)
        {
            _secondaryColorizer.IsEnabled = enable;
            SecondaryEditor.TextArea.TextView.Redraw();
        }
    }

    /// <summary>
    /// グループの分割表示の設定(表示・並べ方・比・分割側に出すもの)を画面とメニューに反映する。
    /// </summary>
    private void ApplySplitLayout(TabGroup group)
    {
        // A hidden split collapses both the secondary row and the secondary column to zero, so the
        // editor fills the grid whatever the orientation.
        if (!group.IsSecondaryVisible)
        {
            SecondaryColumn.Width = new GridLength(0);
            SecondaryRow.Height = new GridLength(0);
            SplitSplitter.Visibility = Visibility.Collapsed;
            SecondaryHost.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Without a stored ratio the split is even. For example, 0.7 gives 0.7* to the editor
            // and 0.3* to the other side.
            var ratio = group.EditorWidthRatio ?? 0.5;
            SplitSplitter.Visibility = Visibility.Visible;
            SecondaryHost.Visibility = Visibility.Visible;
            if (group.Orientation == SplitOrientation.SideBySide)
            {
                // 左右: 境界は縦線
                Grid.SetRow(SplitSplitter, 0);
                Grid.SetColumn(SplitSplitter, 1);
                // The fixed 4-pixel thickness goes on the split axis and NaN (auto) on the other,
                // so the splitter stretches along the whole border.
                SplitSplitter.Width = 4;
                SplitSplitter.Height = double.NaN;
                SplitSplitter.ResizeDirection = GridResizeDirection.Columns;
                Grid.SetRow(SecondaryHost, 0);
                Grid.SetColumn(SecondaryHost, 2);
                EditorColumn.Width = new GridLength(ratio, GridUnitType.Star);
                SecondaryColumn.Width = new GridLength(1 - ratio, GridUnitType.Star);
                // The unused axis is reset so that a row or column left over from the other
                // orientation takes no space.
                EditorRow.Height = new GridLength(1, GridUnitType.Star);
                SecondaryRow.Height = new GridLength(0);
            }
            else
            {
                // 上下: 境界は横線
                Grid.SetRow(SplitSplitter, 1);
                Grid.SetColumn(SplitSplitter, 0);
                SplitSplitter.Height = 4;
                SplitSplitter.Width = double.NaN;
                SplitSplitter.ResizeDirection = GridResizeDirection.Rows;
                Grid.SetRow(SecondaryHost, 2);
                Grid.SetColumn(SecondaryHost, 0);
                EditorRow.Height = new GridLength(ratio, GridUnitType.Star);
                SecondaryRow.Height = new GridLength(1 - ratio, GridUnitType.Star);
                EditorColumn.Width = new GridLength(1, GridUnitType.Star);
                SecondaryColumn.Width = new GridLength(0);
            }
        }

        // Which control shows depends only on the mode, whether or not the split is visible.
        Preview.Visibility = group.SecondaryMode == SecondaryMode.Preview ? Visibility.Visible : Visibility.Collapsed;
        SecondaryEditor.Visibility = group.SecondaryMode == SecondaryMode.Editor ? Visibility.Visible : Visibility.Collapsed;

        PreviewMenuItem.IsChecked = group.IsSecondaryVisible;
        SecondaryPreviewMenuItem.IsChecked = group.SecondaryMode == SecondaryMode.Preview;
        SecondaryEditorMenuItem.IsChecked = group.SecondaryMode == SecondaryMode.Editor;
        SideBySideMenuItem.IsChecked = group.Orientation == SplitOrientation.SideBySide;
        StackedMenuItem.IsChecked = group.Orientation == SplitOrientation.Stacked;

        // Both sides are refreshed so that the side just made visible has current content.
        RefreshSecondary();
        _ = RenderPreviewAsync();
    }

    /// <summary>
    /// 2つ目の編集欄にテーマ(選択色・Markdown の色・カーソル線)を反映する。
    /// </summary>
    private void ApplySecondaryTheme(AppTheme theme)
    {
        SecondaryEditor.TextArea.SelectionBrush = theme.Selection;
        // Border and foreground are cleared, so selected text keeps its syntax colors and only the
        // background brush marks the selection.
        SecondaryEditor.TextArea.SelectionBorder = null;
        SecondaryEditor.TextArea.SelectionForeground = null;
        SecondaryEditor.TextArea.SelectionCornerRadius = 1;
        _secondaryColorizer.Palette = theme.Palette;
        _secondaryCaretGuide.SetTheme(theme.IsDark);
        // Redraw makes the new palette and brush apply to lines that are already rendered.
        SecondaryEditor.TextArea.TextView.Redraw();
    }

    private void SecondaryModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveGroup is not { } group || sender is not MenuItem { Tag: string mode })
        {
            return;
        }
        // The menu item's Tag names the enum member. Choosing a mode also shows the split.
        group.SecondaryMode = Enum.Parse<SecondaryMode>(mode);
        group.IsSecondaryVisible = true;
        ApplySplitLayout(group);
    }

    private void OrientationMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveGroup is not { } group || sender is not MenuItem { Tag: string orientation })
        {
            return;
        }
        // Choosing an orientation also shows the split, just as choosing a mode does.
        group.Orientation = Enum.Parse<SplitOrientation>(orientation);
        group.IsSecondaryVisible = true;
        ApplySplitLayout(group);
    }

    /// <summary>
    /// 表示中のタブを2つ目の編集欄に固定する。固定済みなら外す。
    /// </summary>
    private void PinTabMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }

        // Unpinning keeps the current mode. Pinning forces editor mode, because the pin only
        // affects the second editor. In both cases the split is shown.
        if (group.PinnedTab != null)
        {
            StatusText.Text = "タブの固定を解除しました: " + group.PinnedTab.Name;
            group.PinnedTab = null;
        }
        else if (ActiveTab is { } tab)
        {
            group.PinnedTab = tab;
            group.SecondaryMode = SecondaryMode.Editor;
            StatusText.Text = "タブを右側に固定しました: " + tab.Name;
        }
        group.IsSecondaryVisible = true;
        ApplySplitLayout(group);
    }

    // --- サイドバー ---

    /// <summary>
    /// アクティブなグループの表示設定から、エクスプローラ・アウトライン・タブ一覧の配置を決める。
    /// 何も表示しないときはサイドバーの幅を覚えて閉じ、表示に戻すとき(または restoreSize のとき)その幅に戻す。
    /// </summary>
    private void ApplySidebarLayout(bool restoreSize)
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }

        // 直前の配置で動かした境界の比と幅を控えてから組み直す
        if (_sidebarGroup != null)
        {
            // The layout still on screen belongs to _sidebarGroup, so its splitter ratio is saved
            // into that group before the active group's settings replace it; this is how a group
            // switch keeps each group's positions.
            CaptureOutlineRatio(_sidebarGroup);
        }
        // The width is recorded only while the sidebar is open. A collapsed column measures 0 and
        // would otherwise overwrite the remembered width.
        if (_isSidebarShown && ExplorerColumn.ActualWidth > 0)
        {
            _explorerWidth = new GridLength(ExplorerColumn.ActualWidth);
        }
        _sidebarGroup = group;

        var showExplorer = group.IsExplorerVisible;
        var showOutline = group.IsOutlineVisible;
        var showTabList = group.IsTabListVisible;
        ExplorerPanel.Visibility = showExplorer ? Visibility.Visible : Visibility.Collapsed;
        OutlinePanel.Visibility = showOutline ? Visibility.Visible : Visibility.Collapsed;
        OutlineSplitter.Visibility = showExplorer && showOutline ? Visibility.Visible : Visibility.Collapsed;
        TabListPanel.Visibility = showTabList ? Visibility.Visible : Visibility.Collapsed;

        if (showExplorer && showOutline)
        {
            // OutlineRatio is the outline's share; for example, 0.3 gives the explorer 0.7* and
            // the outline 0.3*.
            ExplorerRow.Height = new GridLength(1 - group.OutlineRatio, GridUnitType.Star);
            OutlineRow.Height = new GridLength(group.OutlineRatio, GridUnitType.Star);
        }
        else
        {
            ExplorerRow.Height = showExplorer ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            OutlineRow.Height = showOutline ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }
        // タブ一覧だけのときは、サイドバーの高さいっぱいに使う
        var isTabListAlone = showTabList && !showExplorer && !showOutline;
        // Otherwise the tab list sizes to its content, capped at TabListMaxHeight below the star
        // rows.
        TabListRow.Height = isTabListAlone ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        TabListPanel.MaxHeight = isTabListAlone ? double.PositiveInfinity : TabListMaxHeight;

        // When all three panels are hidden, the column collapses and _explorerWidth keeps the last
        // open width.
        if (!showExplorer && !showOutline && !showTabList)
        {
            ExplorerColumn.Width = new GridLength(0);
            ExplorerSplitter.Visibility = Visibility.Collapsed;
            _isSidebarShown = false;
        }
        else if (!_isSidebarShown || restoreSize)
        {
            // The width is restored only when the sidebar was closed or restoreSize is set, so
            // toggling a panel on an open sidebar keeps the width the user dragged to.
            ExplorerColumn.Width = _explorerWidth;
            ExplorerSplitter.Visibility = Visibility.Visible;
            _isSidebarShown = true;
        }

        ExplorerMenuItem.IsChecked = showExplorer;
        OutlineMenuItem.IsChecked = showOutline;
        TabListMenuItem.IsChecked = showTabList;

        // The tab list and outline are refreshed because their visibility may just have changed,
        // and RefreshOutline clears itself when hidden.
        UpdateTabList();
        RefreshOutline();
    }

    /// <summary>
    /// サイドバーに表示中のグループなら、エクスプローラとアウトラインの高さの比を覚える(両方表示しているときだけ)。
    /// </summary>
    private void CaptureOutlineRatio(TabGroup group)
    {
        // Only the group whose layout is on screen can be measured, and only while both panels are
        // visible, since otherwise the rows do not reflect that group.
        if (group != _sidebarGroup
            || ExplorerPanel.Visibility != Visibility.Visible
            || OutlinePanel.Visibility != Visibility.Visible)
        {
            return;
        }

        var explorer = ExplorerRow.ActualHeight;
        var outline = OutlineRow.ActualHeight;
        // Zero heights, as before the first layout pass, are skipped, so the stored ratio never
        // becomes 0, 1 or NaN.
        if (explorer > 0 && outline > 0)
        {
            group.OutlineRatio = outline / (explorer + outline);
        }
    }

    private void OutlineActivityButton_Click(object sender, RoutedEventArgs e)
    {
        if (ActiveGroup is not { } group)
        {
            return;
        }
        group.IsOutlineVisible = !group.IsOutlineVisible;
        // restoreSize is true so that showing the outline reopens a collapsed sidebar at its
        // remembered width.
        ApplySidebarLayout(true);
    }

    // --- アウトライン ---

    /// <summary>
    /// アウトラインを表示していて、表示中のタブが Markdown なら、見出しの一覧を作り直す。
    /// 項目はなるべく使い回し、スクロール位置と選択を保つ。
    /// </summary>
    private void RefreshOutline()
    {
        var items = OutlineList.Items;
        // The list is emptied when the outline is hidden, when there is no tab, or when the tab's
        // path is not Markdown.
        if (ActiveGroup is not { IsOutlineVisible: true } || ActiveTab is not { } tab || !FileTypes.IsMarkdown(tab.FilePath))
        {
            items.Clear();
            return;
        }

        var index = 0;
        // Headings are read from Editor.Document, which TabStrip_SelectionChanged keeps equal to
        // the active tab's document.
        foreach (var (line, level, text) in CollectHeadings(Editor.Document))
        {
            // Existing items are updated in place, and only the surplus is added or trimmed at the
            // end, so the list keeps its scroll position and selected index.
            if (index == items.Count)
            {
                items.Add(new ListBoxItem());
            }
            var item = (ListBoxItem)items[index]!;
            item.Content = text;
            // Tag holds the 1-based line number that GoToOutlineItem and the table-of-contents
            // insert read back.
            item.Tag = line;
            // Indentation grows by 12 pixels per level: level 1 has a left padding of 4, and level
            // 3 has 28.
            item.Padding = new Thickness(4 + (level - 1) * 12, 1, 4, 1);
            index++;
        }
        while (items.Count > index)
        {
            items.RemoveAt(items.Count - 1);
        }
    }

    private void OutlineList_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is DependencyObject source)
        {
            // ContainerFromElement finds the item under the click; a click outside any item gives
            // null, which GoToOutlineItem ignores.
            GoToOutlineItem(ItemsControl.ContainerFromElement(OutlineList, source) as ListBoxItem);
        }
    }

    private void OutlineList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        GoToOutlineItem(OutlineList.SelectedItem as ListBoxItem);
        e.Handled = true;
    }

    /// <summary>
    /// アウトラインの項目の見出しの行頭へカーソルを移し、エディタに入力を移す。
    /// </summary>
    private void GoToOutlineItem(ListBoxItem? item)
    {
        // 一覧は入力から少し遅れて更新されるので、行が無くなっていることがある
        if (item?.Tag is not int line || line > Editor.Document.LineCount)
        {
            return;
        }
        // The caret moves to the start of the heading's line, ScrollTo brings that line into view,
        // and focus returns to the editor.
        Editor.TextArea.Caret.Offset = Editor.Document.GetLineByNumber(line).Offset;
        Editor.ScrollTo(line, 1);
        Editor.Focus();
    }

    private void OutlineInsertToc_Click(object sender, RoutedEventArgs e)
    {
        if (OutlineList.SelectedItem is not ListBoxItem { Tag: int line })
        {
            return;
        }
        // A non-null result from InsertBelowLine is shown as it is; null shows the success text.
        StatusText.Text = TableOfContents.InsertBelowLine(Editor, line) ?? "目次を挿入しました";
    }

    /// <summary>
    /// 文書の見出し(ATX と Setext)を文書順に返す。コードブロックの中は除く。
    /// Setext 見出しの行は Markdig と同じく下線の行(その下に目次を挿入できるように)、複数行の見出しは空白でつなぐ。
    /// </summary>
    internal static IEnumerable<(int Line, int Level, string Text)> CollectHeadings(TextDocument document)
    {
        // State carried between lines: fence holds the opening run inside a fenced block, and
        // htmlEnd holds the text that ends an HTML block (empty means a blank line). isInParagraph
        // and paragraph collect text for a possible Setext heading, and isInContainer marks lines
        // inside a quote or list.
        var headings = new List<(int Line, int Level, string Text)>();
        string? fence = null;
        string? htmlEnd = null;
        var isInParagraph = false;
        var paragraph = new StringBuilder();
        var isInContainer = false;
        // Checks run in a fixed order: an open fence, an open HTML block, an HTML start, a fence
        // start, a blank line, an ATX heading, paragraph continuation, and then paragraph start.
        // The first check that applies decides the line.
        for (var number = 1; number <= document.LineCount; number++)
        {
            var documentLine = document.GetLineByNumber(number);
            var text = document.GetText(documentLine.Offset, documentLine.Length);

            // コードブロックの中: 同じ記号で同じ長さ以上の閉じ行まで読み飛ばす
            if (fence != null)
            {
                var close = FencePattern.Match(text);
                // A fence closes only with the same character, a run at least as long, and nothing
                // after it. For example, ```` is closed by ```` or ````` but not by ``` or ~~~~.
                if (close.Success && close.Groups[1].Value[0] == fence[0]
                    && close.Groups[1].Length >= fence.Length && close.Groups[2].Value.Trim().Length == 0)
                {
                    fence = null;
                }
                continue;
            }

            // HTML ブロックの中: 終わりの印(空文字列なら空行)のある行まで読み飛ばす
            if (htmlEnd != null)
            {
                // A non-empty end marker may appear anywhere in the line, in any case; for block
                // tags the empty marker waits for a blank line.
                if (htmlEnd.Length == 0 ? text.Trim().Length == 0 : text.Contains(htmlEnd, StringComparison.OrdinalIgnoreCase))
                {
                    htmlEnd = null;
                }
                continue;
            }

            var html = HtmlBlockPattern.Match(text);
            if (html.Success)
            {
                // A comment ends at -->, a raw tag such as <pre> at </pre>, and any other block
                // tag at a blank line.
                htmlEnd = html.Groups["comment"].Success ? "-->"
                    : html.Groups["raw"].Success ? "</" + html.Groups["raw"].Value + ">"
                    : string.Empty;
                // 始まりの行で閉じていれば、その行だけで終わる
                if (htmlEnd.Length > 0 && text.IndexOf(htmlEnd, html.Length, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The search begins after the match, so the opening itself is never taken as
                    // the end; for example, <!-- note --> on one line ends at once.
                    htmlEnd = null;
                }
                // An HTML block also ends any paragraph or container, so a following underline is
                // not read as Setext.
                isInParagraph = false;
                isInContainer = false;
                continue;
            }

            var open = FencePattern.Match(text);
            // A backtick run whose info text contains a backtick is not a fence, so a line such as
            // ```a`b stays ordinary text.
            if (open.Success && !(open.Groups[1].Value[0] == '`' && open.Groups[2].Value.Contains('`')))
            {
                fence = open.Groups[1].Value;
                isInParagraph = false;
                isInContainer = false;
                continue;
            }

            // A blank line ends both the paragraph and the container.
            if (text.Trim().Length == 0)
            {
                isInParagraph = false;
                isInContainer = false;
                continue;
            }

            var atx = AtxHeadingPattern.Match(text);
            if (atx.Success)
            {
                // A bare ### has no group 2 and gives an empty heading text. ## Title ## gives
                // Title, while ## C# keeps C#, because the closing run needs a space or tab before
                // it.
                var content = atx.Groups[2].Value.Trim();
                var closing = AtxClosingPattern.Match(content);
                if (closing.Success)
                {
                    content = content[..closing.Index].Trim();
                }
                headings.Add((number, atx.Groups[1].Length, content));
                isInParagraph = false;
                isInContainer = false;
                continue;
            }

            if (isInParagraph)
            {
                // The underline is tested before the thematic break, so --- under a paragraph
                // makes a level 2 heading rather than a rule.
                if (SetextUnderlinePattern.IsMatch(text))
                {
                    // Paragraph lines are joined with spaces: Foo, then bar, then === gives a
                    // level 1 heading Foo bar on the underline's line number.
                    headings.Add((number, text.TrimStart()[0] == '=' ? 1 : 2, paragraph.ToString()));
                    isInParagraph = false;
                }
                else if (ThematicBreakPattern.IsMatch(text))
                {
                    isInParagraph = false;
                }
                else if (ContainerInterruptPattern.IsMatch(text))
                {
                    // 引用やリストが段落を終わらせる。後に続く行はその中身
                    isInParagraph = false;
                    isInContainer = true;
                }
                else
                {
                    // Any other line continues the paragraph.
                    paragraph.Append(' ').Append(text.Trim());
                }
                continue;
            }

            // Outside a paragraph, a rule stays a rule, and four spaces or a tab mean indented
            // code. text[0] always exists here because blank lines were handled above.
            // isInContainer stays set until a blank line, heading, fence or HTML block clears it.
            if (isInContainer || ThematicBreakPattern.IsMatch(text) || text.StartsWith("    ", StringComparison.Ordinal) || text[0] == '\t')
            {
                // 引用・リストの続き、区切り線、インデントのコードは段落にならない
                continue;
            }
            // Unlike the interrupt pattern, any number and empty items start a container here, so
            // lines after - or 7. are not taken as paragraphs.
            if (ContainerStartPattern.IsMatch(text))
            {
                isInContainer = true;
                continue;
            }

            // Anything else starts a new paragraph, replacing the previously collected text.
            isInParagraph = true;
            paragraph.Clear().Append(text.Trim());
        }
        // A filled list is returned, so callers may enumerate it more than once.
        return headings;
    }

    /// <summary>
    /// プレビューで Markdig がその見出しに付ける ID(重複時の -1, -2 … は除く)。
    /// インラインの書式を外した文字を ASCII の英数字とハイフンにする。何も残らなければ空文字列。
    /// </summary>
    internal static string MakeHeadingSlug(string text)
    {
        // Markdig と同じく、書式やリンクを外した文字だけを HTML タグなしで書き出してから ID にする
        var document = Markdown.Parse("# " + text, HeadingPipeline);
        // The # prefix makes Markdig parse the text as a heading; if the first block is not a
        // heading with inlines, the slug is empty.
        if (document[0] is not HeadingBlock { Inline: { } inline })
        {
            return string.Empty;
        }

        var writer = new StringWriter();
        // With HTML for inlines and escaping both off, only plain text is written; for example,
        // **Bold** `code` becomes Bold code.
        var renderer = new HtmlRenderer(writer)
        {
            EnableHtmlForInline = false,
            EnableHtmlEscape = false
        };
        renderer.Render(inline);
        // The true argument limits the ID to ASCII; for example, Bold code becomes bold-code.
        return LinkHelper.Urilize(writer.ToString(), true);
    }
}
