/*
 * Financial-year label and a text helper shared by the services.
 */
namespace Talvetix.Application.Abstractions;

public static class FinancialYear
{
    /// <summary>The financial year a date falls in, as "2026-27" when the year starts in April 2026.</summary>
    public static string Of(DateOnly date, int startMonth)
    {
        var start = date.Month >= startMonth ? date.Year : date.Year - 1;
        return startMonth == 1 ? $"{start}" : $"{start}-{(start + 1) % 100:00}";
    }
}

public static class TextExtensions
{
    /// <summary>The text cut to at most max characters.</summary>
    public static string Truncate(this string text, int max) => text.Length <= max ? text : text[..max];
}
