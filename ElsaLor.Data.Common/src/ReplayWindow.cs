using ElsaLor.Core.Calendars;

namespace ElsaLor.Data.Common;

/// <summary>
/// Which days a `--from-date`-less run replays: everything through the day before the clock's
/// trading day.
/// </summary>
public static class ReplayWindow
{
    /// <returns>The last day a replay may cover: the day before the clock's trading day</returns>
    public static DateOnly LastReplayableDay(IExchangeCalendar calendar, TimeProvider clock) =>
        calendar.TradingDayOf(clock.GetUtcNow()).AddDays(-1);
}
