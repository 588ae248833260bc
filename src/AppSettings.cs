using System.IO;
using System.Text.Json;

namespace IxviNor;

/// <summary>
/// 次回起動時に復元するエディタの設定。ウィンドウの配置、表示、最近使った項目、
/// タブのグループなどを持つ。
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Each nullable window or placement value is null until one has been saved, which keeps "not
    /// recorded" apart from a saved 0.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public int? PlacementLeft { get; set; }
    public int? PlacementTop { get; set; }
    public int? PlacementRight { get; set; }
    public int? PlacementBottom { get; set; }
    public bool IsMaximized { get; set; }
    public double? ExplorerWidth { get; set; }
    /// <summary>
    /// Initializers also act as defaults for keys absent from the JSON, because deserialization
    /// builds the object first and then sets only the keys present in the file.
    /// </summary>
    public bool IsExplorerVisible { get; set; } = true;
    public string? ThemeName { get; set; }
    public double? FontSize { get; set; }
    public string? FontFamily { get; set; }
    public bool WordWrap { get; set; } = true;
    public bool HighlightMatchLines { get; set; } = true;
    public bool ShowCaretLineUnderline { get; set; } = true;
    public bool ShowCaretColumnLine { get; set; } = true;
    public bool IndentWithSpaces { get; set; }
    public int IndentSize { get; set; } = 4;
    public bool ShowSpaceMarks { get; set; }
    public bool ShowFullWidthSpaceMarks { get; set; }
    public bool ShowTabMarks { get; set; }
    public string CaretLineColorLight { get; set; } = "#FFB4B4B4";
    public string CaretLineColorDark { get; set; } = "#FF6A6A6A";
    public string CaretColumnColorLight { get; set; } = "#33000000";
    public string CaretColumnColorDark { get; set; } = "#33FFFFFF";
    public bool AutoReloadExternalChanges { get; set; } = true;
    public bool CheckUpdateOnStartup { get; set; }
    public ScrollSyncMode ScrollSyncMode { get; set; } = ScrollSyncMode.Both;
    /// <summary>
    /// These defaults come from the owning types' constants, so the two cannot drift apart.
    /// </summary>
    public int RecentItemsLimit { get; set; } = RecentItems.DefaultLimit;
    public bool UseMultiRowTabs { get; set; }
    public bool UseFixedTabWidth { get; set; }
    public int FixedTabWidth { get; set; } = TabWidth.DefaultWidth;
    public int TocMinLevel { get; set; } = TableOfContents.DefaultMinLevel;
    public int TocMaxLevel { get; set; } = TableOfContents.DefaultMaxLevel;
    public List<string> RecentFiles { get; set; } = new();
    public List<string> RecentFolders { get; set; } = new();
    public bool SaveTrimTrailingWhitespace { get; set; } = true;
    public bool SaveEnsureFinalNewline { get; set; } = true;
    public bool SaveCollapseBlankLines { get; set; } = true;
    public bool SaveSurroundBlocksWithBlankLines { get; set; } = true;
    public bool SaveUnifyLineEndings { get; set; } = true;
    public string? FileTypeEntries { get; set; }
    public int MaxFileSizeMb { get; set; } = FileTypes.DefaultMaxFileSizeMb;
    public int ActiveGroupIndex { get; set; }
    public List<GroupState> Groups { get; set; } = new();
}

/// <summary>保存するタブのグループの状態。</summary>
public sealed class GroupState
{
    public string? Name { get; set; }
    public bool IsNameCustom { get; set; }
    public string? Folder { get; set; }
    public List<string> ExpandedFolders { get; set; } = new();
    public List<TabState> Tabs { get; set; } = new();
    public string? ActiveTabPath { get; set; }
    public SplitOrientation Orientation { get; set; }
    public bool IsPreviewVisible { get; set; } = true;
    public SecondaryMode SecondaryMode { get; set; }
    public string? PinnedTabPath { get; set; }
    public double? EditorWidthRatio { get; set; }
    /// <summary>
    /// Null means this group has no explorer visibility of its own saved.
    /// </summary>
    public bool? IsExplorerVisible { get; set; }
    public bool IsOutlineVisible { get; set; }
    public bool IsTabListVisible { get; set; }
    public double? OutlineHeightRatio { get; set; }
}

/// <summary>
/// 保存するタブの状態。閲覧位置(<see cref="CaretLine" /> / <see cref="CaretColumn" /> /
/// <see cref="TopLine" />)の記録は <see cref="DocumentTab.SetViewState" /> で戻す。
/// </summary>
public sealed class TabState
{
    public string Path { get; set; } = string.Empty;
    public bool IsLocked { get; set; }
    /// <summary>
    /// The default 0 matches DocumentTab.HasViewState, where a caret line of 0 means no view
    /// position was recorded.
    /// </summary>
    public int CaretLine { get; set; }
    public int CaretColumn { get; set; } = 1;
    public double TopLine { get; set; } = 1d;
}

/// <summary>
/// エディタの設定を JSON で保存する(ユーザーフォルダ配下、
/// %APPDATA%\SnowelSoft\IxviNor\settings.json)。
/// 壊れた設定ファイルや書込の失敗で起動や操作を妨げないよう、入出力の例外は握りつぶす。
/// </summary>
public static class SettingsStore
{
    /// <summary>
    /// The path is rebuilt on every access, and Load reads it more than once.
    /// </summary>
    public static string SettingsPath
    {
        get
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "WeldaVio", "IxviNor");
            return Path.Combine(folder, "settings.json");
        }
    }

    public static AppSettings Load()
    {
        try
        {
            // A missing file is the first-run case and yields defaults rather than an error.
            if (File.Exists(SettingsPath) == false)
            {
                return new AppSettings();
            }
            var text = File.ReadAllText(SettingsPath);
            var settings = JsonSerializer.Deserialize<AppSettings>(text);
            // Deserialize returns null when the file holds the JSON literal null.
            return settings ?? new AppSettings();
        }
        catch (IOException)
        {
            return new AppSettings();
        }
        catch (UnauthorizedAccessException)
        {
            return new AppSettings();
        }
        catch (JsonException)
        {
            return new AppSettings();
        }
    }

    /// <summary>
    /// 設定を保存する。
    /// </summary>
    /// <param name="settings">保存する設定</param>
    public static void Save(AppSettings settings)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so it is needed only on
            // the first save. The path always has a folder part, so the null-forgiving operator
            // holds.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Load uses default options, so saved property names must match the C# names exactly,
            // case included.
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Options));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static readonly JsonSerializerOptions Options = new ()
    {
        WriteIndented = true
    };
}

/// <summary>設定画面でやり取りする値。</summary>
public sealed class SettingsValues
{
    public string EntriesText { get; set; } = string.Empty;
    public int MaxFileSizeMb { get; set; }
    public bool AutoReloadExternalChanges { get; set; } = true;
    public bool CheckUpdateOnStartup { get; set; }
    public ScrollSyncMode ScrollSyncMode { get; set; } = ScrollSyncMode.Both;
    public int RecentItemsLimit { get; set; } = RecentItems.DefaultLimit;
    public bool UseMultiRowTabs { get; set; }
    public bool UseFixedTabWidth { get; set; }
    public int FixedTabWidth { get; set; } = TabWidth.DefaultWidth;
    public int TocMinLevel { get; set; } = TableOfContents.DefaultMinLevel;
    public int TocMaxLevel { get; set; } = TableOfContents.DefaultMaxLevel;
    public bool HighlightMatchLines { get; set; } = true;
    public string FontFamily { get; set; } = "Consolas, BIZ UDGothic";
    public double FontSize { get; set; } = 16d;
    public bool IndentWithSpaces { get; set; }
    public bool ShowCaretLineUnderline { get; set; } = true;
    public bool ShowCaretColumnLine { get; set; } = true;
    public int IndentSize { get; set; } = 4;
    public bool ShowSpaceMarks { get; set; }
    public bool ShowFullWidthSpaceMarks { get; set; }
    public bool ShowTabMarks { get; set; }
    public string CaretLineColorLight { get; set; } = "#FFB4B4B4";
    public string CaretLineColorDark { get; set; } = "#FF6A6A6A";
    public string CaretColumnColorLight { get; set; } = "#33000000";
    public string CaretColumnColorDark { get; set; } = "#33FFFFFF";
    public SaveFormatOptions SaveFormat { get; set; } = new SaveFormatOptions();
}
