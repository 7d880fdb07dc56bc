/*
 * Builds a calendar from two FOMC events and a clock fixed at 2 June 2025, then checks that
 * Between over March and April returns only the event flagged false, while On still returns the
 * event flagged true for its own day.
 */
using ElsaLor.Core.Calendars;

namespace ElsaLor.Tests.Core;

public class EconomicCalendarTests
{
    [Fact]
    public void Between_answers_from_the_pinned_calendar_and_leaves_out_a_past_unscheduled_event()
    {
        var fomc = new EconomicEvent(EconomicEventKind.Fomc, new DateTimeOffset(2025, 3, 19, 18, 0, 0, TimeSpan.Zero), false);
        var snapCall = new EconomicEvent(EconomicEventKind.Fomc, new DateTimeOffset(2025, 4, 7, 18, 0, 0, TimeSpan.Zero), true);
        // Gives every event kind the same through date, 31 December 2025, which is later than both
        // queried ranges.
        var through = Enum.GetValues<EconomicEventKind>().ToDictionary(k => k, _ => new DateOnly(2025, 12, 31));
        var calendar = new EconomicCalendar(new EconomicEventSet([fomc, snapCall], through), () => new DateTimeOffset(2025, 6, 2, 14, 0, 0, TimeSpan.Zero));

        Assert.Equal([fomc], calendar.Between(new DateTimeOffset(2025, 3, 1, 0, 0, 0, TimeSpan.Zero), new DateTimeOffset(2025, 5, 1, 0, 0, 0, TimeSpan.Zero)));
        Assert.Equal([snapCall], calendar.On(new DateOnly(2025, 4, 7)));
    }
}
