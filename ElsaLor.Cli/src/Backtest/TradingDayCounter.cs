using ElsaLor.Core.Calendars;
using ElsaLor.Data.Common;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Counts the trading days a replay range spans for a run No-op message — the same calendar check the data source
/// applies per day during a run, so the message never claims a closed day.
/// </summary>
public static class TradingDayCounter
{
    /// <summary>The trading days in the inclusive range <paramref name="start"/>..<paramref name="end"/>.</summary>
    public static int Count(DateOnly start, DateOnly end, IExchangeCalendar calendar)
    {
        int count = 0;

        // Both ends are inclusive. When start is after end, the loop never runs and the count is
        // 0.
        for (var day = start; day <= end; day = day.AddDays(1))
        {
            if (calendar.IsTradingDay(day))
                count++;
        }

        return count;
    }

    /// <summary>
    /// The trading days in the inclusive range <paramref name="start"/>..<paramref name="end"/>, clipped to the
    /// last replayable day.
    /// </summary>
    public static int CountReplayable(DateOnly start, DateOnly end, IExchangeCalendar calendar, TimeProvider clock)
    {
        var replayableCutoff = ReplayWindow.LastReplayableDay(calendar, clock);

        // Only the end is clipped. For example, with end on a Friday and the cutoff on the
        // Wednesday before, days are counted through Wednesday. A start after the cutoff counts 0.
        return Count(start, end < replayableCutoff ? end : replayableCutoff, calendar);
    }
}
