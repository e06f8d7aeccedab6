using System.Globalization;

namespace Merchant.Core;

/// <summary>Numbers, money and dates as the Persian panel shows them.</summary>
public static class Fa
{
    static readonly string[] Months =
    {
        "فروردین", "اردیبهشت", "خرداد", "تیر", "مرداد", "شهریور",
        "مهر", "آبان", "آذر", "دی", "بهمن", "اسفند",
    };

    static string Digits(string text) => new(text.Select(c => c is >= '0' and <= '9' ? (char)(c - '0' + '۰') : c).ToArray());

    public static string Number(long n) => Digits(n.ToString(CultureInfo.InvariantCulture));

    /// <summary>Toman, in thousands groups: 125000 gives "۱۲۵٬۰۰۰ تومان".</summary>
    public static string Money(long toman) => Digits(toman.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', '٬')) + " تومان";

    /// <summary>A yyyy-MM-dd date in the Persian calendar: "2026-12-15" gives "۲۴ آذر ۱۴۰۵". Other text stays as it is.</summary>
    public static string Day(string date)
    {
        if (SalesRange.Parse(date) is not { } d)
            return date;
        var calendar = new PersianCalendar();
        var t = d.ToDateTime(TimeOnly.MinValue);
        return Number(calendar.GetDayOfMonth(t)) + " " + Months[calendar.GetMonth(t) - 1] + " " + Number(calendar.GetYear(t));
    }
}
