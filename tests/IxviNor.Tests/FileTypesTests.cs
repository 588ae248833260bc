/*
 * Checks the static FileTypes configuration: how entry lists are parsed, the fallbacks to
 * defaults, Markdown detection and the file size limit.
 */
using IxviNor;

namespace IxviNor.Tests;

public class FileTypesTests : IDisposable
{
    /// <summary>
    /// The configuration is static and shared, so the defaults are put back after each test, when
    /// xUnit disposes the class instance it made for that test.
    /// </summary>
    public void Dispose()
    {
        FileTypes.Configure(FileTypes.DefaultEntries, FileTypes.DefaultMaxFileSizeMb);
    }

    [Fact]
    public void Configure_ParsesExtensionsAndFileNames()
    {
        // Entries may be split by a comma, a semicolon or 、, and written as *.ext, .ext or a bare
        // file name; README.MD matching shows that case is ignored.
        FileTypes.Configure("*.md, Makefile;.txt、.cs", 5);

        Assert.True(FileTypes.IsTarget(Path.Combine("docs", "README.MD")));
        Assert.True(FileTypes.IsTarget(Path.Combine("src", "Makefile")));
        Assert.False(FileTypes.IsTarget(Path.Combine("src", "app.js")));
        Assert.Equal("対応ファイル|*.md;Makefile;*.txt;*.cs|すべてのファイル (*.*)|*.*", FileTypes.BuildOpenFilter());
    }

    [Fact]
    public void Configure_EmptyEntriesOrNegativeSize_FallBackToDefaults()
    {
        FileTypes.Configure(" , ", -1);

        // Blank entries fall back to the default list, which includes .yaml.
        Assert.True(FileTypes.IsTarget("a.yaml"));
        Assert.Equal(FileTypes.DefaultMaxFileSizeMb, FileTypes.MaxFileSizeMb);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("memo.TXT", true)]
    [InlineData("Program.cs", false)]
    public void IsMarkdown_UntitledAndMarkdownExtensions(string? path, bool expected)
    {
        Assert.Equal(expected, FileTypes.IsMarkdown(path));
    }

    [Fact]
    public void ExceedsLimit_ComparesTheFileSizeWithTheLimit()
    {
        string path = Path.GetTempFileName();
        try
        {
            // One MiB plus one byte is over a 1 MB limit, so a megabyte is counted as 1024 × 1024
            // bytes; a limit of 0 is never exceeded.
            File.WriteAllBytes(path, new byte[1024 * 1024 + 1]);

            FileTypes.Configure(null, 1);
            Assert.True(FileTypes.ExceedsLimit(path, out double sizeMb));
            Assert.True(sizeMb > 1d);

            FileTypes.Configure(null, 0);
            Assert.False(FileTypes.ExceedsLimit(path, out _));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
