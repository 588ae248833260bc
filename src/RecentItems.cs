namespace IxviNor;

/// <summary>
/// Pure list maintenance for the "recent files" / "recent folders" menus —
/// kept free of WPF and file-system access so the ordering / dedup /
/// clamping rules are testable on their own.
/// </summary>
public static class RecentItems
{
    public const int DefaultLimit = 10;
    public const int MaxLimit = 100;

    /// <summary>
    /// Moves <paramref name="path"/> to the front of <paramref name="list"/>,
    /// removing any earlier (case-insensitive, matching how the rest of this
    /// app treats file paths on Windows) occurrence first, then trims to
    /// <paramref name="limit"/>. A non-positive <paramref name="limit"/> or a
    /// blank <paramref name="path"/> leaves the list unchanged.
    /// </summary>
    public static void Add(List<string> list, string path, int limit)
    {
        if (limit <= 0 || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Removing before inserting leaves one entry for the path, at the front, with the casing
        // just given.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        // Trim also clears blanks and duplicates already in the list.
        Trim(list, limit);
    }

    public static void Remove(List<string> list, string path)
    {
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Drops blank entries, duplicates (keeping the first occurrence), and
    /// everything past <paramref name="limit"/>. A negative
    /// <paramref name="limit"/> is treated as 0.
    /// </summary>
    public static void Trim(List<string> list, int limit)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // RemoveAll tests entries front to back, so a duplicate's first, most recent occurrence is
        // kept.
        list.RemoveAll(p => string.IsNullOrWhiteSpace(p) || !seen.Add(p));

        if (limit < 0)
        {
            limit = 0;
        }

        if (list.Count > limit)
        {
            // Example: 12 entries with limit 10 removes indices 10 and 11.
            list.RemoveRange(limit, list.Count - limit);
        }
    }

    /// <summary>
    /// 0 is allowed; it empties the list on Trim and makes Add a no-op.
    /// </summary>
    public static int ClampLimit(int value) => Math.Clamp(value, 0, MaxLimit);
}
