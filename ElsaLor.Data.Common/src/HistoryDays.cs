using ElsaLor.Core.Calendars;

namespace ElsaLor.Data.Common;

/// <summary>Which days multi-day history is served for.</summary>
public static class HistoryDays
{
    /// <summary>
    /// <paramref name="count"/> trading days ending the day before <paramref name="firstRunDate"/>,
    /// oldest first - the lookback window a `needs: N days` strategy reads.
    /// </summary>
    public static IReadOnlyList<DateOnly> Lookback(IExchangeCalendar calendar, DateOnly firstRunDate, int count)
    {
        // A negative count throws here, from the list's capacity argument. A count of zero returns
        // an empty list.
        var days = new List<DateOnly>(count);
        // The walk starts the day before, so firstRunDate is never in the lookback, even when it
        // is a trading day.
        var day = firstRunDate.AddDays(-1);
        while (days.Count < count)
        {
            if (calendar.IsTradingDay(day))
            {
                days.Add(day);
            }

            day = day.AddDays(-1);
        }

        // Days are collected newest first. Reversing makes the result oldest first.
        days.Reverse();
        return days;
    }

    /// <summary>The trading days of an inclusive range - the days one history fold is fed.</summary>
    public static IReadOnlyList<DateOnly> Run(IExchangeCalendar calendar, DateOnly firstRunDate, DateOnly lastRunDate)
    {
        var days = new List<DateOnly>();
        // Both ends are inclusive. A lastRunDate before firstRunDate gives an empty list.
        for (var day = firstRunDate; day <= lastRunDate; day = day.AddDays(1))
        {
            if (calendar.IsTradingDay(day))
            {
                days.Add(day);
            }
        }

        return days;
    }
}
