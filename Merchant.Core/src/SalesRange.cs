using System.Globalization;

namespace Merchant.Core;

/// <summary>
/// Sales ranges as yyyy-MM-dd days of Iran's time (UTC+03:30, no daylight saving); the week
/// starts on Saturday.
/// </summary>
public static class SalesRange
{
    public static readonly TimeSpan IranOffset = new(3, 30, 0);

    public static DateOnly IranDay(DateTimeOffset moment) => DateOnly.FromDateTime(moment.ToOffset(IranOffset).DateTime);

    public static (string From, string To) Today(DateTimeOffset now)
    {
        var today = Format(IranDay(now));
        return (today, today);
    }

    public static (string From, string To) ThisWeek(DateTimeOffset now)
    {
        var today = IranDay(now);
        // Saturday is day 6 of DayOfWeek, so it goes back 0 days and Friday 6.
        return (Format(today.AddDays(-(((int)today.DayOfWeek + 1) % 7))), Format(today));
    }

    public static string Format(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public static DateOnly? Parse(string text) =>
        DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Both real days, the start not after the end, at most 366 days in all.</summary>
    public static bool IsValid(string from, string to) =>
        Parse(from) is { } start && Parse(to) is { } end && start <= end && end.DayNumber - start.DayNumber < 366;
}
