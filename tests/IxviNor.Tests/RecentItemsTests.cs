/*
 * Unit tests for how RecentItems.Add and RecentItems.Trim edit a recent-path list in place,
 * matching paths without regard to case and enforcing a size limit.
 */
using IxviNor;

namespace IxviNor.Tests;

public class RecentItemsTests
{
    [Fact]
    public void Add_MovesThePathToTheFrontAndKeepsTheLimit()
    {
        List<string> list = [@"C:\a.md", @"C:\b.md", @"C:\c.md"];

        // C:\b.md matches c:\B.md despite the case difference, so the old entry is removed and the
        // new spelling goes to the front. The limit of 2 then drops C:\c.md.
        RecentItems.Add(list, @"c:\B.md", 2);

        Assert.Equal([@"c:\B.md", @"C:\a.md"], list);
    }

    [Fact]
    public void Add_ZeroLimitOrBlankPath_LeavesTheListAlone()
    {
        List<string> list = [@"C:\a.md"];

        RecentItems.Add(list, @"C:\b.md", 0);
        RecentItems.Add(list, " ", 10);

        Assert.Equal([@"C:\a.md"], list);
    }

    [Fact]
    public void Trim_DropsBlanksAndDuplicates()
    {
        List<string> list = [@"C:\a.md", "", @"C:\A.MD", @"C:\b.md"];

        // A negative limit empties the list completely.
        RecentItems.Trim(list, -1);
        Assert.Empty(list);

        list = [@"C:\a.md", "", @"C:\A.MD", @"C:\b.md"];
        RecentItems.Trim(list, 10);
        Assert.Equal([@"C:\a.md", @"C:\b.md"], list);
    }
}
