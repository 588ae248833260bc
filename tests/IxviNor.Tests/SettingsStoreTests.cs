/*
 * Tests that SettingsStore writes an AppSettings object and reads it back intact, and that it
 * falls back to defaults when the settings file holds truncated JSON. Each test instance gets its
 * own temporary folder and points XDG_CONFIG_HOME at it in the constructor. Dispose restores the
 * earlier value and deletes the folder.
 */
using IxviNor;

namespace IxviNor.Tests;

/// <summary>設定の保存先(ApplicationData)は環境変数で一時フォルダに向け、本物の設定には触れない。</summary>
public class SettingsStoreTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "IxviNorTests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The field initializer runs before the constructor body changes the variable, so this
    /// captures the outside value. When that value is null, Dispose removes the variable again.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public SettingsStoreTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        // Fails every test at construction if SettingsPath does not resolve under the temporary
        // folder after the variable change.
        Assert.StartsWith(_folder, SettingsStore.SettingsPath);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        // The check lets Dispose succeed even if the folder is already gone.
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, true);
        }
    }

    [Fact]
    public void SavedSettings_ReadBack()
    {
        // Every value differs from a default so a field lost in saving shows up. For example, Off
        // differs from the Both that a broken file yields, and TopLine 3.5 checks that a
        // fractional value survives.
        AppSettings settings = new()
        {
            ThemeName = "Dark",
            ScrollSyncMode = ScrollSyncMode.Off,
            RecentFiles = [@"C:\docs\a.md"],
            Groups =
            [
                new GroupState
                {
                    Name = "docs",
                    Orientation = SplitOrientation.Stacked,
                    SecondaryMode = SecondaryMode.Editor,
                    Tabs = [new TabState { Path = @"C:\docs\a.md", IsLocked = true, CaretLine = 12, TopLine = 3.5 }],
                },
            ],
        };

        SettingsStore.Save(settings);
        AppSettings loaded = SettingsStore.Load();

        Assert.Equal("Dark", loaded.ThemeName);
        Assert.Equal(ScrollSyncMode.Off, loaded.ScrollSyncMode);
        Assert.Equal([@"C:\docs\a.md"], loaded.RecentFiles);
        GroupState group = Assert.Single(loaded.Groups);
        Assert.Equal(SplitOrientation.Stacked, group.Orientation);
        Assert.Equal(SecondaryMode.Editor, group.SecondaryMode);
        TabState tab = Assert.Single(group.Tabs);
        Assert.True(tab.IsLocked);
        Assert.Equal(12, tab.CaretLine);
        Assert.Equal(3.5, tab.TopLine);
    }

    [Fact]
    public void BrokenFile_GivesDefaults()
    {
        // Save has not run in this fresh folder, so the parent directory must be created before
        // the file can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsStore.SettingsPath)!);
        // The JSON stops right after a property name, so parsing fails partway through.
        File.WriteAllText(SettingsStore.SettingsPath, "{ \"ThemeName\": ");

        AppSettings loaded = SettingsStore.Load();

        // Load returns null ThemeName, ScrollSyncMode Both and no groups for the broken file.
        Assert.Null(loaded.ThemeName);
        Assert.Equal(ScrollSyncMode.Both, loaded.ScrollSyncMode);
        Assert.Empty(loaded.Groups);
    }
}
