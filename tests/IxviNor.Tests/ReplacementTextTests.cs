/*
 * Checks that Unescape turns \n into the supplied newline and keeps \x and a trailing lone
 * backslash literal.
 */
using IxviNor;

namespace IxviNor.Tests;

public class ReplacementTextTests
{
    [Fact]
    public void Unescape_ResolvesOnlyTheKnownEscapes()
    {
        Assert.Equal("a\r\nb\tc\\d\\x\\", ReplacementText.Unescape(@"a\nb\tc\\d\x\", "\r\n"));
    }
}
