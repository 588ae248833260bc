/*
 * Main editor window. The constructor loads saved settings, builds the Markdown pipeline and
 * timers, wires the editor events and restores the window, explorer and tab groups. The rest of
 * the code keeps the tab strip and the optional tab list sidebar in step with the active group.
 * Both boxes share one drag-and-drop path: hit testing, edge auto-scroll, a drop line adorner, and
 * index clamping so that locked tabs always stay ahead of unlocked ones. Each tab also saves and
 * restores its caret and scroll position when it goes into or out of the shared editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;
using Markdig;
using Microsoft.Win32;

namespace IxviNor;

public partial class MainWindow : Window
{
	private int _indentSize = 4;
	private readonly FullWidthSpaceRenderer _fullWidthSpaces = new();
	private readonly FullWidthSpaceRenderer _secondaryFullWidthSpaces = new();
	private bool _isSidebarShown = true;
	/// <summary>
	/// Recent file and folder lists, trimmed to _recentLimit entries.
	/// </summary>
	private readonly List<string> _recentFiles = [];
	private readonly List<string> _recentFolders = [];
	private int _recentLimit = RecentItems.DefaultLimit;
	private readonly TextDocument _emptyDocument = new();
	private ScrollSyncMode _scrollSyncMode = ScrollSyncMode.Both;
	private ScrollSyncMode _scrollSyncModeWhenOn = ScrollSyncMode.Both;
	private int _fixedTabWidth = TabWidth.DefaultWidth;
	private string _previewFolder = Environment.CurrentDirectory;
	private bool _isAutoReloadEnabled = true;
	private readonly SaveFormatOptions _saveFormat = new();
	private readonly ObservableCollection<TabGroup> _groups = [];
	/// <summary>
	/// Shared empty collection that Tabs returns while no group is selected.
	/// </summary>
	private readonly ObservableCollection<DocumentTab> _emptyTabs = [];
	private double _fontSize = DefaultFontSize;
	private string _fontFamilyName = "Consolas, BIZ UDGothic";
	private GridLength _explorerWidth = new(240);
	/// <summary>
	/// Four caret colour strings, filled from the light and dark line and column settings passed to
	/// SetCaretColors.
	/// </summary>
	private readonly string[] _caretColors = new string[4];

	private const double DefaultFontSize = 16d;
	private const double MaxFontSize = 72d;
	private static readonly int[] FontSizeChoices = [10, 11, 12, 13, 14, 16, 18, 20, 24, 28, 32];
	private const string TabDragFormat = "IxviNor.DocumentTab";
	private const string GroupDragFormat = "IxviNor.TabGroup";
	private const string DefaultNewFileExtension = ".md";
	private AppTheme _theme;
	private readonly MarkdownPipeline _pipeline;
	private readonly DispatcherTimer _renderTimer;
	private readonly DispatcherTimer _externalChangeTimer;
	private readonly MarkdownColorizer _colorizer;
	private readonly FindReplacePanel _findPanel;
	private readonly CaretGuideRenderer _caretGuide;
	private readonly CaretGuideRenderer _secondaryCaretGuide;
	private bool _checkUpdateOnStartup;
	private bool _isCheckingUpdate;
	private bool _isPreviewReady;
	private bool _useMultiRowTabs;
	private bool _useFixedTabWidth;
	private int _groupCounter;
	private DocumentTab? _contextTab;
	private DocumentTab? _dragTab;
	private TabGroup? _dragGroup;
	private DocumentTab? _listDragTab;
	private Point _dragStartPoint;
	private Point _listDragStartPoint;
	private DropLineAdorner? _tabDropAdorner;
	private AdornerLayer? _tabDropLayer;
	private long _tabLastAutoScrollTick;

	private TabGroup? ActiveGroup => GroupStrip.SelectedItem as TabGroup;

	private DocumentTab? ActiveTab => TabStrip.SelectedItem as DocumentTab;

	/// <summary>
	/// Falls back to _emptyTabs, so callers can index and count without a null check on the group.
	/// </summary>
	private ObservableCollection<DocumentTab> Tabs => ActiveGroup?.Tabs ?? _emptyTabs;

	public MainWindow() {
		var settings = SettingsStore.Load();
		FileTypes.Configure(settings.FileTypeEntries, settings.MaxFileSizeMb);
		_checkUpdateOnStartup = settings.CheckUpdateOnStartup;
		LoadRecentItems(settings);
		LoadTabWidth(settings);
		LoadTabLayout(settings);
		SetTocLevels(settings.TocMinLevel, settings.TocMaxLevel);
		_theme = AppTheme.FromName(settings.ThemeName);
		// Theme resources are set before InitializeComponent so they already exist when the XAML
		// elements are created.
		SetThemeResources(_theme);
		InitializeComponent();
		// TabStrip exists only after InitializeComponent, so the layout chosen from settings is
		// applied here.
		ApplyTabLayout();
		_pipeline = new MarkdownPipelineBuilder()
			.UseAdvancedExtensions()
			.UseEmojiAndSmiley(true)
			.Use<SourceLineExtension>()
			.Build();
		// The render timer waits 300 ms and the external-change timer 1 s; both fire on the UI
		// thread.
		_renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
		_renderTimer.Tick += RenderTimer_Tick;
		_externalChangeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		_externalChangeTimer.Tick += ExternalChangeTimer_Tick;
		_colorizer = new MarkdownColorizer();
		Editor.TextArea.TextView.LineTransformers.Add(_colorizer);
		InitializeSecondaryEditor();
		Editor.Options.AllowScrollBelowDocument = true;
		SecondaryEditor.Options.AllowScrollBelowDocument = true;
		_findPanel = new FindReplacePanel(Editor);
		_findPanel.HighlightMatchLines = settings.HighlightMatchLines;
		_caretGuide = new CaretGuideRenderer(Editor);
		_secondaryCaretGuide = new CaretGuideRenderer(SecondaryEditor);
		SetCaretGuides(settings.ShowCaretLineUnderline, settings.ShowCaretColumnLine);
		InitializeWhitespaceMarks();
		LoadIndentSettings(settings);
		SetCaretColors(settings.CaretLineColorLight, settings.CaretLineColorDark, settings.CaretColumnColorLight, settings.CaretColumnColorDark);
		PopulateFontSizeMenu();
		ApplyTheme(_theme);
		SetFontSize(settings.FontSize ?? DefaultFontSize);
		SetFontFamily(settings.FontFamily);
		SetWordWrap(settings.WordWrap);
		Editor.TextChanged += Editor_TextChanged;
		Editor.PreviewKeyDown += Editor_PreviewKeyDown;
		Editor.PreviewTextInput += Editor_PreviewTextInput;
		Editor.TextArea.Caret.PositionChanged += Editor_CaretPositionChanged;
		Editor.TextArea.SelectionChanged += Editor_CaretPositionChanged;
		Editor.TextArea.TextView.ScrollOffsetChanged += Editor_ScrollOffsetChanged;
		SetScrollSyncMode(settings.ScrollSyncMode);
		LoadSaveFormatSettings(settings);
		BuildEditorMenus();
		Activated += MainWindow_Activated;
		SetAutoReload(settings.AutoReloadExternalChanges);
		PreviewMouseWheel += MainWindow_PreviewMouseWheel;
		Loaded += MainWindow_Loaded;
		Closing += MainWindow_Closing;
		AllowDrop = true;
		PreviewDragOver += MainWindow_PreviewDragOver;
		PreviewDrop += MainWindow_PreviewDrop;
		GroupStrip.ItemsSource = _groups;
		RestoreWindowBounds(settings);
		RestoreExplorerLayout(settings);
		RestoreGroups(settings);
		InitializeWindowChrome();
	}

	private void RestoreWindowBounds(AppSettings settings) {
		// A saved native placement wins; the Left/Top/Width/Height values are only a fallback.
		if (LoadWindowPlacement(settings)) {
			WindowStartupLocation = WindowStartupLocation.Manual;
			return;
		}
		// Saved bounds are used only if the size is at least 400x300 and at least 100x50 of it
		// overlaps the virtual screen. For example, Left -1000 with Width 1200 leaves 200 px
		// visible, so it is accepted.
		if (settings.WindowLeft is { } left && settings.WindowTop is { } top && settings.WindowWidth is { } width && settings.WindowHeight is { } height
			&& width >= 400 && height >= 300) {
			var bounds = new Rect(left, top, width, height);
			var screen = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop, SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
			var visible = Rect.Intersect(bounds, screen);
			if (!visible.IsEmpty && visible.Width >= 100 && visible.Height >= 50) {
				WindowStartupLocation = WindowStartupLocation.Manual;
				Left = left;
				Top = top;
				Width = width;
				Height = height;
			}
		}
		// Maximized state is restored even when the saved bounds were rejected.
		if (settings.IsMaximized) {
			WindowState = WindowState.Maximized;
		}
	}

	private void RestoreExplorerLayout(AppSettings settings) {
		// Widths under 120 px are ignored, which keeps the explorer from being restored too narrow
		// to use.
		if (settings.ExplorerWidth is { } width && width >= 120) {
			_explorerWidth = new GridLength(width);
			ExplorerColumn.Width = _explorerWidth;
		}
	}

	private void ApplyTabLayout() {
		// Multi-row mode wraps tabs in a WrapPanel and scrolls vertically; single-row mode uses a
		// horizontal StackPanel and scrolls horizontally.
		var itemsPanel = new FrameworkElementFactory(_useMultiRowTabs ? typeof(WrapPanel) : typeof(StackPanel));
		if (!_useMultiRowTabs) {
			itemsPanel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
		}
		TabStrip.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
		ScrollViewer.SetHorizontalScrollBarVisibility(TabStrip, _useMultiRowTabs ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto);
		ScrollViewer.SetVerticalScrollBarVisibility(TabStrip, _useMultiRowTabs ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled);
		// Clears any cap left from multi-row mode, and the handler is removed before it is added
		// so it is never attached twice.
		TabStrip.ClearValue(MaxHeightProperty);
		TabStrip.LayoutUpdated -= TabStrip_LayoutUpdated;
		if (_useMultiRowTabs) {
			TabStrip.LayoutUpdated += TabStrip_LayoutUpdated;
		}
	}

	private void SetTabLayout(bool useMultiRow) {
		if (_useMultiRowTabs == useMultiRow) {
			return;
		}
		_useMultiRowTabs = useMultiRow;
		ApplyTabLayout();
	}

	private void TabStrip_LayoutUpdated(object? sender, EventArgs e) {
		if (!_useMultiRowTabs) {
			return;
		}
		// Until the first tab container has been measured, there is no row height to base the cap
		// on.
		if (TabStrip.ItemContainerGenerator.ContainerFromIndex(0) is not FrameworkElement first || first.ActualHeight <= 0) {
			return;
		}
		const int maxRows = 3; // 最大表示行数
		// A cap of three tab rows plus 2 px, e.g. 24 px tabs give a MaxHeight of 74.
		double height = first.ActualHeight * maxRows + 2;
		// The 0.5 px tolerance matters because setting MaxHeight triggers another layout pass and
		// another LayoutUpdated; without it the handler could keep re-setting the value.
		if (Math.Abs(TabStrip.MaxHeight - height) > 0.5) {
			TabStrip.MaxHeight = height;
		}
	}

	private void TabListActivityButton_Click(object sender, RoutedEventArgs e) {
		if (ActiveGroup is not { } group) {
			return;
		}
		group.IsTabListVisible = !group.IsTabListVisible;
		ApplySidebarLayout(true);
	}

	private void UpdateTabList() {
		// Detaching ItemsSource when the list is hidden keeps the ListBox from tracking a group's
		// tabs nobody sees.
		if (ActiveGroup is not { IsTabListVisible: true } group) {
			TabListBox.ItemsSource = null;
			return;
		}
		if (!ReferenceEquals(TabListBox.ItemsSource, group.Tabs)) {
			TabListBox.ItemsSource = group.Tabs;
		}
		SyncTabListSelection();
	}

	private void SyncTabListSelection() {
		if (TabListBox == null) {
			return;
		}
		var tab = ActiveTab;
		// Items.Contains guards against the active tab belonging to a collection other than the
		// one the list shows.
		if (tab != null && TabListBox.Items.Contains(tab)) {
			TabListBox.SelectedItem = tab;
			TabListBox.ScrollIntoView(tab);
		} else {
			TabListBox.SelectedItem = null;
		}
	}

	private void TabListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
		var element = e.OriginalSource as DependencyObject;
		while (element != null && element is not ListBoxItem) {
			// VisualTreeHelper.GetParent only accepts visuals, so non-visual elements such as text
			// runs are walked up through the logical tree instead.
			element = element is Visual or Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
		}
		if (element is ListBoxItem { DataContext: DocumentTab tab }) {
			ActivateTabFromList(tab);
		}
	}

	private void TabListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
		if (e.ChangedButton != MouseButton.Left) {
			return;
		}
		var tab = GetTabFromListElement(e.OriginalSource as DependencyObject);
		if (tab != null) {
			ToggleLock(tab);
			e.Handled = true;
		}
	}

	private void TabListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
		// Remembers the pressed tab and point; dragging starts only in PreviewMouseMove once the
		// pointer travels far enough.
		_listDragTab = GetTabFromListElement(e.OriginalSource as DependencyObject);
		_listDragStartPoint = e.GetPosition(TabListBox);
	}

	private void TabListBox_PreviewMouseMove(object sender, MouseEventArgs e) {
		if (_listDragTab == null || e.LeftButton != MouseButtonState.Pressed) {
			return;
		}
		var delta = e.GetPosition(TabListBox) - _listDragStartPoint;
		// Movement below the system minimum drag distance still counts as a click.
		if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance) {
			return;
		}
		var dragged = _listDragTab;
		// Cleared before DoDragDrop so later mouse moves do not start a second drag; DoDragDrop
		// blocks until the drop ends, after which the line is removed and the selection restored.
		_listDragTab = null;
		DragDrop.DoDragDrop(TabListBox, new DataObject(TabDragFormat, dragged), DragDropEffects.Move);
		HideTabDropLine();
		SyncTabListSelection();
	}

	private void TabListBox_DragOver(object sender, DragEventArgs e) {
		e.Effects = e.Data.GetDataPresent(TabDragFormat) ? DragDropEffects.Move : DragDropEffects.None;
		var isScrolling = AutoScrollTabBox(TabListBox, e.GetPosition(TabListBox), isHorizontal: false);
		if (e.Data.GetData(TabDragFormat) is DocumentTab dragged) {
			// After an auto-scroll the element that raised the event may no longer be under the
			// pointer, so the tab is found by hit testing the current position instead.
			var target = isScrolling ? HitTestTab(TabListBox, e.GetPosition(TabListBox)) : GetTabFromListElement(e.OriginalSource as DependencyObject);
			ShowTabDropLine(TabListBox, dragged, target, isHorizontal: false);
		}
		e.Handled = true;
	}

	private void TabListBox_DragLeave(object sender, DragEventArgs e) {
		HideTabDropLineWhenLeaving(TabListBox, e);
	}

	private void TabListBox_Drop(object sender, DragEventArgs e) {
		HideTabDropLine();
		if (e.Data.GetData(TabDragFormat) is not DocumentTab dragged) {
			return;
		}
		DropTab(dragged, HitTestTab(TabListBox, e.GetPosition(TabListBox)));
		e.Handled = true;
	}

	private void TabListBox_KeyDown(object sender, KeyEventArgs e) {
		if (e.Key != Key.Enter) {
			return;
		}
		if (TabListBox.SelectedItem is DocumentTab tab) {
			ActivateTabFromList(tab);
			e.Handled = true;
		}
	}

	private void ActivateTabFromList(DocumentTab tab) {
		if (TabStrip.SelectedItem != tab) {
			TabStrip.SelectedItem = tab;
		}
		TabStrip.ScrollIntoView(tab);
		Editor.Focus();
	}

	private void TabListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
		_contextTab = GetTabFromListElement(e.OriginalSource as DependencyObject);
	}

	private void TabListBox_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
		// Suppresses the menu when the right click did not land on a tab.
		if (_contextTab == null) {
			e.Handled = true;
		}
	}

	private void TabContextMenu_Opened(object sender, RoutedEventArgs e) {
		if (sender is not ContextMenu menu) {
			return;
		}
		var tab = _contextTab;
		var group = ActiveGroup;
		var hasPath = !string.IsNullOrEmpty(tab?.FilePath);
		// The relative-path item needs a saved file that also lies under the active group's root.
		var isInRoot = hasPath && group != null && GetRelativePathFromRoot(group, tab!.FilePath!) != null;
		foreach (var item in menu.Items) {
			if (item is not MenuItem mi) {
				continue;
			}
			switch (mi.Tag as string) {
				case "CopyPath" or "ShowInExplorer":
					mi.IsEnabled = hasPath;
					break;
				case "CopyRelativePath":
					mi.IsEnabled = isInRoot;
					break;
			}
		}
	}

	private void TabContextShowInExplorer_Click(object sender, RoutedEventArgs e) {
		var path = _contextTab?.FilePath;
		if (string.IsNullOrEmpty(path)) {
			return;
		}
		try {
			// The /select switch opens Explorer with the file highlighted; failures are shown in
			// the status bar rather than thrown.
			Process.Start(new ProcessStartInfo("explorer.exe") {
				Arguments = $"/select,\"{path}\"",
				UseShellExecute = true
			});
		} catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) {
			StatusText.Text = $"エクスプローラを開けませんでした: {ex.Message}";
		}
	}

	private void TabContextCopyPath_Click(object sender, RoutedEventArgs e) {
		var path = _contextTab?.FilePath;
		if (string.IsNullOrEmpty(path)) {
			return;
		}
		try {
			Clipboard.SetText(path);
			StatusText.Text = $"パスをコピーしました: {path}";
		} catch (ExternalException) {
			StatusText.Text = "クリップボードを使用できませんでした。";
		}
	}

	private void TabContextCopyRelativePath_Click(object sender, RoutedEventArgs e) {
		if (_contextTab == null || ActiveGroup is not { } group) {
			return;
		}
		// FilePath is passed as non-null; the context menu disables this item when the tab has no
		// path under the root.
		CopyRelativePath(group, _contextTab.FilePath!);
	}

	private static DocumentTab? GetTabFromListElement(DependencyObject? source) {
		while (source != null && source is not ListBoxItem) {
			source = source is Visual or Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
		}
		return (source as ListBoxItem)?.DataContext as DocumentTab;
	}

	/// <summary>固定状態が変わったタブをロック済みグループ / 通常グループへ移す。</summary>
	private void MoveTabForLockChange(DocumentTab tab) {
		// Finds the collection that owns the tab, which may belong to any group, not just the
		// active one.
		var tabs = _groups
			.Select(g => g.Tabs)
			.FirstOrDefault(t => t.Contains(tab));
		if (tabs == null) {
			return;
		}
		var lockedCount = tabs.Count(t => t.IsLocked);
		var oldIndex = tabs.IndexOf(tab);
		// tab.IsLocked must already hold the new state. Locking D in [A*,B*,C,D] gives lockedCount
		// 3 and target 2, so D moves to the end of the locked block; unlocking A in [A*,B*,C,D]
		// gives lockedCount 1, so A moves to index 1, the start of the unlocked block.
		var newIndex = tab.IsLocked ? lockedCount - 1 : lockedCount;
		MoveTabKeepingSelection(tabs, oldIndex, newIndex);
	}

	/// <summary>固定済みタブを先頭に保つ。</summary>
	private void NormalizeLockOrder(ObservableCollection<DocumentTab> tabs) {
		// Stable partition: locked tabs first, then unlocked, each keeping its relative order.
		// Moving each item into its slot in turn leaves the earlier slots untouched.
		var ordered = tabs.Where(t => t.IsLocked).Concat(tabs.Where(t => !t.IsLocked)).ToList();
		for (var index = 0; index < ordered.Count; index++) {
			var oldIndex = tabs.IndexOf(ordered[index]);
			if (oldIndex != index) {
				MoveTabKeepingSelection(tabs, oldIndex, index);
			}
		}
	}

	/// <summary>固定仕切りを越えないドロップ位置に調整する。</summary>
	private int ClampDropIndex(DocumentTab dragged, int newIndex) {
		var lockedCount = Tabs.Count(t => t.IsLocked);
		// Locked tabs stay within [0, lockedCount-1] and unlocked ones within [lockedCount,
		// Count-1]. With 2 locked tabs out of 5, an unlocked tab dropped at 0 lands at 2.
		return dragged.IsLocked
			? Math.Clamp(newIndex, 0, Math.Max(lockedCount - 1, 0))
			: Math.Clamp(newIndex, lockedCount, Math.Max(Tabs.Count - 1, lockedCount));
	}

	private void MoveTabKeepingSelection(ObservableCollection<DocumentTab> tabs, int oldIndex, int newIndex) {
		// Out-of-range or no-op moves are ignored, so callers may pass -1 from IndexOf.
		if (oldIndex < 0 || newIndex < 0 || newIndex >= tabs.Count || oldIndex == newIndex) {
			return;
		}
		var active = ActiveTab;
		tabs.Move(oldIndex, newIndex);
		// Moving an item can change the ListBox selection, so the previously active tab is
		// selected again if the move changed it.
		if (active != null && !ReferenceEquals(ActiveTab, active) && tabs.Contains(active)) {
			TabStrip.SelectedItem = active;
		}
	}

	/// <summary>ドロップ先と挿入位置を求める。移動不要のときは -1。</summary>
	private int GetTabDropIndex(DocumentTab dragged, DocumentTab? target) {
		var oldIndex = Tabs.IndexOf(dragged);
		if (oldIndex < 0) {
			return -1;
		}
		// タブ上でドロップしたときはその位置、余白ならグループの末尾へ挿入する
		var newIndex = target != null ? Tabs.IndexOf(target) : Tabs.Count - 1;
		if (newIndex < 0) {
			return -1; // 別グループのタブはドロップ先にできない
		}
		newIndex = ClampDropIndex(dragged, newIndex);
		// -1 also covers drops that would leave the tab where it is, so neither the drop line nor
		// the move happens.
		return newIndex == oldIndex ? -1 : newIndex;
	}

	private void DropTab(DocumentTab dragged, DocumentTab? target) {
		var oldIndex = Tabs.IndexOf(dragged);
		var newIndex = GetTabDropIndex(dragged, target);
		if (newIndex < 0) {
			return;
		}
		Tabs.Move(oldIndex, newIndex);
		TabStrip.SelectedItem = dragged;
	}

	/// <summary>ドラッグ中の挿入位置を示す線を、隣の境界へ吸着させて表示する。</summary>
	private void ShowTabDropLine(ListBox box, DocumentTab dragged, DocumentTab? target, bool isHorizontal) {
		var oldIndex = Tabs.IndexOf(dragged);
		var newIndex = GetTabDropIndex(dragged, target);
		if (newIndex < 0 || box.ItemContainerGenerator.ContainerFromItem(Tabs[newIndex]) is not FrameworkElement container) {
			HideTabDropLine();
			return;
		}
		// A tab moving forward is inserted after the target, so the line goes on the target's far
		// edge; one moving backward gets the near edge.
		var insertAfter = newIndex > oldIndex;
		var rect = container.TransformToAncestor(box).TransformBounds(new Rect(0, 0, container.ActualWidth, container.ActualHeight));
		Point start, end;
		if (isHorizontal) {
			var x = insertAfter ? rect.Right : rect.Left;
			// Clamped 1 px inside the box so a line at the outer edge is still drawn.
			x = Math.Clamp(x, 1, Math.Max(box.ActualWidth - 1, 1));
			start = new Point(x, rect.Top);
			end = new Point(x, rect.Bottom);
		} else {
			var y = insertAfter ? rect.Bottom : rect.Top;
			y = Math.Clamp(y, 1, Math.Max(box.ActualHeight - 1, 1));
			start = new Point(rect.Left, y);
			end = new Point(Math.Min(rect.Right, box.ActualWidth), y);
		}
		// The previous adorner is removed before a new one is added on each DragOver, so at most
		// one line exists.
		HideTabDropLine();
		var layer = AdornerLayer.GetAdornerLayer(box);
		if (layer == null) {
			return;
		}
		_tabDropAdorner = new DropLineAdorner(box, start, end);
		_tabDropLayer = layer;
		layer.Add(_tabDropAdorner);
	}

	private void HideTabDropLine() {
		if (_tabDropAdorner != null && _tabDropLayer != null) {
			_tabDropLayer.Remove(_tabDropAdorner);
		}
		_tabDropAdorner = null;
		_tabDropLayer = null;
	}

	/// <summary>ドラッグがボックス外に出たら線を消す。</summary>
	private void HideTabDropLineWhenLeaving(ListBox box, DragEventArgs e) {
		var position = e.GetPosition(box);
		// DragLeave also fires when the pointer moves between child elements, so the line is
		// hidden only when the position is really outside the box.
		if (position.X < 0 || position.Y < 0 || position.X >= box.ActualWidth || position.Y >= box.ActualHeight) {
			HideTabDropLine();
		}
	}

	/// <summary>端へ寄せている間だけビューをスクロールする。スクロールできたときは true。</summary>
	private bool AutoScrollTabBox(ListBox box, Point position, bool isHorizontal) {
		// Auto-scroll happens only within 28 px of either end; strength grows as the pointer nears
		// the edge or goes past it.
		const double zone = 28.0;
		var size = isHorizontal ? box.ActualWidth : box.ActualHeight;
		var point = isHorizontal ? position.X : position.Y;
		var fromTop = point;
		var fromBottom = size - point;
		double direction;
		double strength; // 端にあるほど 0→zone で増える
		if (fromTop < zone) {
			direction = -1;
			strength = zone - Math.Max(fromTop, 0);
		} else if (fromBottom < zone) {
			direction = 1;
			strength = zone - Math.Max(fromBottom, 0);
		} else {
			return false;
		}
		var scrollViewer = FindScrollViewer(box);
		if (scrollViewer == null) {
			return false;
		}
		// With CanContentScroll the offset counts items, so it steps one item every 90 ms. The
		// multi-row tab strip always uses the pixel path.
		var smooth = scrollViewer.CanContentScroll && (!ReferenceEquals(box, TabStrip) || !_useMultiRowTabs);
		var interval = smooth ? 90 : 30;
		var now = Environment.TickCount64;
		if (now - _tabLastAutoScrollTick < interval) {
			return false;
		}
		_tabLastAutoScrollTick = now;
		// Pixel speed runs from 6 to 18 px every 30 ms; 7 px from the edge gives strength 21 and 6
		// + 12 * 0.75 = 15 px.
		double speed = smooth ? 1 : 6 + 12 * (strength / zone);
		if (isHorizontal) {
			scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset + direction * speed);
		} else {
			scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + direction * speed);
		}
		// Forces layout so the hit test that follows sees the scrolled positions.
		scrollViewer.UpdateLayout();
		return true;
	}

	/// <summary>ボックス内の位置からタブを特定する。</summary>
	private static DocumentTab? HitTestTab(ListBox box, Point position) {
		return GetTabFromListElement(box.InputHitTest(position) as DependencyObject);
	}

	private DocumentTab? FindTabByDocument(TextDocument? document) {
		// Searches every group, not only the active one, and matches by reference.
		return document == null
			? null
			: _groups.SelectMany(g => g.Tabs).FirstOrDefault(t => ReferenceEquals(t.Document, document));
	}

	private void CaptureTabView(DocumentTab? tab) {
		// Only the tab whose document is currently in the editor owns the caret, so other tabs are
		// left unchanged.
		if (tab == null || !ReferenceEquals(tab.Document, Editor.Document)) {
			return;
		}
		var caret = Editor.TextArea.Caret;
		tab.SetViewState(caret.Line, caret.Column, GetEditorTopLine());
	}

	private void RestoreTabView(DocumentTab tab) {
		if (!tab.HasViewState) {
			return;
		}
		if (IsLoaded) {
			ApplyTabView(tab);
		} else {
			// Before the window is loaded, the editor cannot position yet, so the restore is
			// deferred; the check skips it if another tab's document has been loaded meanwhile.
			Dispatcher.BeginInvoke(() => {
				if (ReferenceEquals(tab.Document, Editor.Document)) {
					ApplyTabView(tab);
				}
			}, DispatcherPriority.Loaded);
		}
	}

	private void ApplyTabView(DocumentTab tab) {
		var document = Editor.Document;
		var line = Math.Clamp(tab.ViewCaretLine, 1, document.LineCount);
		var docLine = document.GetLineByNumber(line);
		var column = Math.Clamp(tab.ViewCaretColumn, 1, docLine.Length + 1);
		Editor.TextArea.Caret.Offset = docLine.Offset + column - 1;
		ScrollEditorToLine(Math.Clamp(tab.ViewTopLine, 1.0, document.LineCount));
	}

	private void LoadTabWidth(AppSettings settings) {
		SetTabWidth(settings.UseFixedTabWidth, settings.FixedTabWidth);
	}

	private void SaveTabWidth(AppSettings settings) {
		settings.UseFixedTabWidth = _useFixedTabWidth;
		settings.FixedTabWidth = _fixedTabWidth;
	}

	private void SetTabWidth(bool useFixedWidth, int width) {
		_useFixedTabWidth = useFixedWidth;
		_fixedTabWidth = TabWidth.Clamp(width);
		// NaN lets each tab size to its content; otherwise every tab takes the clamped fixed width
		// through the shared TabItemWidth resource.
		Application.Current.Resources["TabItemWidth"] = useFixedWidth ? _fixedTabWidth : double.NaN;
	}
}
