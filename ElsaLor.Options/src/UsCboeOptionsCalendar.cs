using System.Collections.Concurrent;
using ElsaLor.Core.Calendars;

namespace ElsaLor.Options;

/// <summary>
/// The trading calendar of US index and equity options: sessions from 09:30 to 16:15 New York
/// time, 13:15 on the exchange's early-close days, and none on weekends and exchange holidays.
/// </summary>
/// <remarks>The regular holidays follow the exchange's rules for any year; the one-off closures are
/// listed from the 2017 data floor on.</remarks>
public sealed class UsCboeOptionsCalendar : IExchangeCalendar
{
    private static readonly TimeOnly Open = new(9, 30);
    private static readonly TimeOnly Close = new(16, 15);
    private static readonly TimeOnly EarlyClose = new(13, 15);

    /// <summary>Days of national mourning on which the exchanges closed.</summary>
    private static readonly DateOnly[] OneOffClosures = [new(2018, 12, 5), new(2025, 1, 9)];

    private static readonly ConcurrentDictionary<int, (HashSet<DateOnly> Closed, HashSet<DateOnly> Early)> Years = new();

    public bool IsTradingDay(DateOnly date) =>
        date.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !YearOf(date).Closed.Contains(date);

    public DateTimeOffset SessionOpen(DateOnly date) => ((IExchangeCalendar)this).MarketTimeOfDay(date, Open);

    public DateTimeOffset SessionClose(DateOnly date) =>
        ((IExchangeCalendar)this).MarketTimeOfDay(date, YearOf(date).Early.Contains(date) ? EarlyClose : Close);

    private static (HashSet<DateOnly> Closed, HashSet<DateOnly> Early) YearOf(DateOnly date) =>
        Years.GetOrAdd(date.Year, BuildYear);

    private static (HashSet<DateOnly> Closed, HashSet<DateOnly> Early) BuildYear(int year)
    {
        var newYear = new DateOnly(year, 1, 1);
        var closed = new HashSet<DateOnly>
        {
            // A New Year's Day on a Saturday is not made up on the Friday before.
            newYear.DayOfWeek == DayOfWeek.Sunday ? newYear.AddDays(1) : newYear,
            Nth(year, 1, DayOfWeek.Monday, 3),   // Martin Luther King Jr. Day
            Nth(year, 2, DayOfWeek.Monday, 3),   // Washington's Birthday
            Easter(year).AddDays(-2),            // Good Friday
            Nth(year, 6, DayOfWeek.Monday, 1).AddDays(-7), // Memorial Day, May's last Monday
            Observed(new DateOnly(year, 7, 4)),
            Nth(year, 9, DayOfWeek.Monday, 1),   // Labor Day
            Nth(year, 11, DayOfWeek.Thursday, 4), // Thanksgiving
            Observed(new DateOnly(year, 12, 25)),
        };
        if (year >= 2022) closed.Add(Observed(new DateOnly(year, 6, 19))); // Juneteenth
        closed.UnionWith(OneOffClosures.Where(d => d.Year == year));

        var early = new HashSet<DateOnly> { Nth(year, 11, DayOfWeek.Thursday, 4).AddDays(1) };
        foreach (var eve in new[] { new DateOnly(year, 7, 3), new DateOnly(year, 12, 24) })
            if (eve.DayOfWeek is >= DayOfWeek.Monday and <= DayOfWeek.Thursday) early.Add(eve);
        return (closed, early);
    }

    /// <summary>A Saturday holiday is kept on the Friday before, a Sunday one on the Monday after.</summary>
    private static DateOnly Observed(DateOnly date) => date.DayOfWeek switch
    {
        DayOfWeek.Saturday => date.AddDays(-1),
        DayOfWeek.Sunday => date.AddDays(1),
        _ => date,
    };

    /// <summary>The <paramref name="n"/>th such weekday of the month.</summary>
    private static DateOnly Nth(int year, int month, DayOfWeek day, int n)
    {
        var first = new DateOnly(year, month, 1);
        return first.AddDays(((int)day - (int)first.DayOfWeek + 7) % 7 + 7 * (n - 1));
    }

    /// <summary>Easter Sunday of the Gregorian calendar.</summary>
    private static DateOnly Easter(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
        int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7, m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(year, month, day);
    }
}
