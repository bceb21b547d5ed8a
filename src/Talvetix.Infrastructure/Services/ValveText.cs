/*
 * A source-generated regex captures the leading number, and the method replaces whichever unit
 * mark matched with a straight double quote.
 */
using System.Text.RegularExpressions;

namespace Talvetix.Infrastructure.Services;

public static partial class ValveText
{
    /// <summary>
    /// IN must end at a word boundary, so "2 INCH" yields nothing, and ".5" fails because a digit
    /// must come first.
    /// </summary>
    [GeneratedRegex("^\\s*(\\d+(?:\\.\\d+)?)\\s*(\"|''|IN\\b|”)", RegexOptions.IgnoreCase)]
    private static partial Regex SizeRegex();

    public static string SizeFromDescription(string description)
    {
        if (string.IsNullOrWhiteSpace(description)) return null;
        var m = SizeRegex().Match(description);
        return m.Success ? m.Groups[1].Value + "\"" : null;
    }
}
