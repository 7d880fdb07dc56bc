/*
 * Checks the Cboe options calendar: fixed, moving and observed holidays close, early closes end at
 * 13:15 local time, a holiday's expiries settle in the session before it, and stepping between
 * trading days skips closures.
 */
using ElsaLor.Core.Calendars;
using ElsaLor.Options;

namespace ElsaLor.Tests.Options;

public class UsCboeOptionsCalendarTests
{
    static readonly TimeSpan Edt = TimeSpan.FromHours(-4);

    [Fact]
    public void Independence_day_closes_and_its_eve_ends_at_13_15()
    {
        IExchangeCalendar calendar = new UsCboeOptionsCalendar();

        Assert.True(calendar.IsTradingDay(new(2024, 7, 3)));
        Assert.False(calendar.IsTradingDay(new(2024, 7, 4)));
        Assert.Equal(new DateTimeOffset(2024, 7, 3, 9, 30, 0, Edt), calendar.SessionOpen(new(2024, 7, 3)));
        Assert.Equal(new DateTimeOffset(2024, 7, 3, 13, 15, 0, Edt), calendar.SessionClose(new(2024, 7, 3)));
        // An ordinary session closes at 16:15.
        Assert.Equal(new DateTimeOffset(2024, 7, 5, 16, 15, 0, Edt), calendar.SessionClose(new(2024, 7, 5)));
        // The holiday's expiries settle with the session before it.
        Assert.Equal(new DateOnly(2024, 7, 4), calendar.LastExpirySettledBy(new(2024, 7, 3)));
        Assert.Equal(new DateOnly(2024, 7, 3), calendar.PreviousTradingDay(new(2024, 7, 5)));
    }

    [Fact]
    public void Moving_holidays_and_observed_days_close()
    {
        var calendar = new UsCboeOptionsCalendar();

        // Good Friday, Memorial Day and Thanksgiving 2024, Juneteenth 2022 and Christmas 2021 each
        // observed on the adjacent weekday, plus a single closure listed by its date.
        DateOnly[] closed = [new(2024, 3, 29), new(2024, 5, 27), new(2024, 11, 28), new(2022, 6, 20), new(2021, 12, 24), new(2025, 1, 9)];
        Assert.All(closed, d => Assert.False(calendar.IsTradingDay(d), d.ToString("o")));
        // New Year's Day on a Saturday is not made up on the Friday before.
        Assert.True(calendar.IsTradingDay(new(2021, 12, 31)));
        // November dates use the -05:00 offset, so the 13:15 early close after Thanksgiving is
        // given in standard time.
        Assert.Equal(new DateTimeOffset(2024, 11, 29, 13, 15, 0, TimeSpan.FromHours(-5)), calendar.SessionClose(new(2024, 11, 29)));
    }
}
