using System.Text.RegularExpressions;

namespace IxviNor;

/// <summary>
/// Resolves the escape sequences a replacement accepts (<c>\n</c>, <c>\t</c>,
/// <c>\\</c>) while leaving everything else — including a lone <c>\</c> —
/// exactly as typed. <c>\n</c> becomes the given line separator.
/// </summary>
internal static class ReplacementText
{
    public static string Unescape(string text, string newLine)
    {
        // Each match consumes both characters, so typed \\n gives a backslash followed by n, not a
        // line break.
        return Regex.Replace(text, @"\\([nt\\])", match => match.Groups[1].Value switch
        {
            "n" => newLine,
            "t" => "\t",
            _ => "\\",
        });
    }
}
