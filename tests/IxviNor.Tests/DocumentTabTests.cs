/*
 * Checks that a DocumentTab turns dirty and gets a marked title on a document edit, turns clean
 * after MarkClean, and notices its file being rewritten or deleted.
 */
using IxviNor;

namespace IxviNor.Tests;

public class DocumentTabTests
{
    [Fact]
    public void AnEdit_MakesTheTabDirtyAndSavingMakesItClean()
    {
        DocumentTab tab = new(null, "# 見出し", 3);
        List<string?> changed = [];
        tab.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        tab.Document.Insert(tab.Document.TextLength, "\n本文");

        Assert.True(tab.IsDirty);
        Assert.Equal("無題 3 ●", tab.Title);
        // Title has to be reported through PropertyChanged as well as change in value.
        Assert.Contains(nameof(DocumentTab.Title), changed);

        tab.MarkClean();

        Assert.False(tab.IsDirty);
        Assert.Equal("無題 3", tab.Title);
    }

    [Fact]
    public void AFileChangedOrDeletedOnDisk_IsNoticed()
    {
        string path = Path.Combine(Path.GetTempPath(), "IxviNorTab-" + Guid.NewGuid().ToString("N") + ".md");
        File.WriteAllText(path, "a");
        try
        {
            DocumentTab tab = new(path, "a", 0);
            Assert.False(tab.HasChangedOnDisk());

            File.WriteAllText(path, "changed");
            // Both the size and an earlier write time change here, so the check cannot rely on the
            // timestamp only moving forward.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-5));
            Assert.True(tab.HasChangedOnDisk());

            File.Delete(path);
            tab.RefreshMissing();
            Assert.True(tab.IsMissing);
            Assert.Contains("ファイルが見つかりません", tab.ToolTip);
        }
        finally
        {
            // File.Delete does nothing for a path that is already gone, so this cleanup also holds
            // after the test's own delete.
            File.Delete(path);
        }
    }
}
