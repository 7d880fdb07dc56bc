/*
 * Checks that StrategyHistory.Through(day) cuts each daily series to the dates strictly before
 * that day, carries Coverage and WarmupSamples over unchanged, and leaves the original history as
 * it was.
 */
using ElsaLor.Core.Strategies;

namespace ElsaLor.Tests.Core;

public class StrategyHistoryTests
{
    [Fact]
    public void Through_a_day_keeps_only_the_days_before_it_and_the_rest_as_it_was()
    {
        var days = new[] { new DateOnly(2025, 3, 10), new DateOnly(2025, 3, 11), new DateOnly(2025, 3, 12) };
        var full = new StrategyHistory
        {
            Underlying = DailyBarSeries.Of(days.Select(d => new DailyBar(d, 1m, 2m, 0.5m, 1.5m))),
            AtmIv = DailyValueSeries.Of(days.Select(d => new DailyValue(d, 0.2m))),
            Vix = DailyValueSeries.Of(days.Select(d => new DailyValue(d, 18m))),
            Coverage = new HistoryCoverage(2, 2),
            WarmupSamples = [1m, 2m],
        };

        // Through March 11 keeps only March 10, leaving the 11th itself out.
        var seen = full.Through(days[1]);

        Assert.Equal([days[0]], seen.Underlying.Select(b => b.Date));
        Assert.Equal([days[0]], seen.AtmIv.Select(v => v.Date));
        Assert.Equal([days[0]], seen.Vix.Select(v => v.Date));
        Assert.Equal((full.Coverage, full.WarmupSamples), (seen.Coverage, seen.WarmupSamples));
        // The full history still holds all three days after Through.
        Assert.Equal(3, full.Underlying.Count);
    }
}
