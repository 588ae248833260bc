/*
 * Keeps one process-wide set of file names and extensions that decides which files the tree and
 * the open dialog accept, plus a size limit in MB. Configure parses user text with Parse and
 * replaces both; IsTarget and BuildOpenFilter read the current set. IsMarkdown uses its own fixed
 * list, independent of the configured set.
 */
using System.IO;

namespace IxviNor;

/// <summary>
/// ファイルツリーや「開く」で扱うファイルの種類(拡張子・ファイル名)と、開けるファイルサイズの上限。
/// </summary>
public static class FileTypes
{
    /// <summary>
    /// Entries starting with '.' are matched as extensions; the others, such as Dockerfile, are
    /// matched as whole file names by IsTarget.
    /// </summary>
    public const string DefaultEntries = ".md .markdown .mdx .txt .json .jsonc .yaml .yml .toml .ini .cfg .conf .csv .tsv .xml .html .css .log .gitignore .gitattributes .editorconfig Dockerfile Makefile .cs .js .ts .jsx .tsx .py .java .go .rs .c .cpp .h .hpp .rb .php .swift .kt .sql .sh .ps1 .bat";
    public const int DefaultMaxFileSizeMb = 5;

    private static readonly string[] MarkdownExtensions = [".md", ".markdown", ".mdx", ".txt"];

    /// <summary>
    /// Replaced as a whole set by Configure rather than edited in place, so readers always see
    /// either the old set or the new one.
    /// </summary>
    private static HashSet<string> _entries = Parse(DefaultEntries);

    /// <summary>開けるファイルサイズの上限(MB)。0 なら上限なし。</summary>
    public static int MaxFileSizeMb { get; private set; } = DefaultMaxFileSizeMb;

    /// <summary>
    /// Joined with spaces so the text can be fed back through Parse; HashSet order is not the input
    /// order, so the text may come back reordered.
    /// </summary>
    public static string EntriesText => string.Join(" ", _entries);

    public static void Configure(string? entriesText, int maxFileSizeMb)
    {
        HashSet<string> entries = Parse(entriesText);
        // Text that yields no entries (null, blank, only separators or only "*") falls back to the
        // defaults instead of leaving nothing openable.
        _entries = entries.Count > 0 ? entries : Parse(DefaultEntries);
        // A negative limit becomes the default 5 MB, while 0 is kept and means no limit in
        // ExceedsLimit.
        MaxFileSizeMb = maxFileSizeMb < 0 ? DefaultMaxFileSizeMb : maxFileSizeMb;
    }

    /// <summary>区切り文字(カンマ・セミコロン・空白・読点など)で分けた項目の集合を返す。</summary>
    public static HashSet<string> Parse(string? text)
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text))
        {
            return result;
        }
        foreach (string part in text.Split([',', ';', ' ', '\t', '\r', '\n', '、'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Leading '*' is dropped so "*.md" becomes ".md"; a lone "*" becomes empty and is
            // skipped by the next check.
            string entry = part.Trim().TrimStart('*');
            if (entry.Length != 0 && entry != ".")
            {
                result.Add(entry);
            }
        }
        return result;
    }

    public static bool IsTarget(string path)
    {
        string fileName = Path.GetFileName(path);
        string extension = Path.GetExtension(fileName);
        // For "src/Makefile" the file name "Makefile" matches; for "a.JSON" the extension ".JSON"
        // matches because the set ignores case.
        return _entries.Contains(fileName) || (extension.Length > 0 && _entries.Contains(extension));
    }

    /// <summary>Markdown として扱うか。パスがない(無題)なら Markdown とみなす。</summary>
    public static bool IsMarkdown(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return true;
        }
        string extension = Path.GetExtension(path);
        return MarkdownExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    public static string BuildOpenFilter()
    {
        // Extensions get a leading "*" to form dialog patterns, so ".md" becomes "*.md" while
        // "Dockerfile" stays as is.
        string patterns = string.Join(";", _entries.Select(e => e.StartsWith('.') ? "*" + e : e));
        return "対応ファイル|" + patterns + "|すべてのファイル (*.*)|*.*";
    }

    public static bool ExceedsLimit(string path, out double sizeMb)
    {
        sizeMb = 0d;
        if (MaxFileSizeMb <= 0)
        {
            return false;
        }
        try
        {
            FileInfo info = new(path);
            if (!info.Exists)
            {
                return false;
            }
            sizeMb = info.Length / 1024d / 1024d;
            // With the default 5 the limit is 5,242,880 bytes; a 6,291,456-byte file reports
            // sizeMb 6.0 and returns true.
            return info.Length > MaxFileSizeMb * 1024L * 1024L;
        }
        catch (IOException)
        {
            // Errors reading file info are treated as within the limit, so the caller goes on to
            // open the file.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
