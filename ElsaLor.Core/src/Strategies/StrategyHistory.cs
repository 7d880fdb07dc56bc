using System.Collections.ObjectModel;
using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// The daily history a strategy reads as <c>ctx.History</c>: the underlying's bars, the ATM
/// implied volatility and VIX, oldest first, plus the 1-minute closes that warm indicators.
/// </summary>
public sealed record StrategyHistory
{
    public static StrategyHistory Empty { get; } = new();

    public DailyBarSeries Underlying { get; init; } = DailyBarSeries.Of([]);
    public DailyValueSeries AtmIv { get; init; } = DailyValueSeries.Of([]);
    public DailyValueSeries Vix { get; init; } = DailyValueSeries.Of([]);
    public HistorySource Source { get; init; }
    public HistoryCoverage Coverage { get; init; } = new(0, 0);

    /// <summary>1-minute closes of <see cref="WarmupInstrument"/>, oldest first.</summary>
    public IReadOnlyList<decimal> WarmupSamples { get; init; } = [];
    public IInstrument? WarmupInstrument { get; init; }

    /// <summary>The history as it stood on <paramref name="day"/>: every series keeps only the days before it.</summary>
    public StrategyHistory Through(DateOnly day) => this with
    {
        Underlying = DailyBarSeries.Of(Underlying.Where(b => b.Date < day)),
        AtmIv = DailyValueSeries.Of(AtmIv.Where(v => v.Date < day)),
        Vix = DailyValueSeries.Of(Vix.Where(v => v.Date < day)),
    };
}

/// <summary>How many lookback days were asked for and how many the source served.</summary>
public sealed record HistoryCoverage(int DaysRequested, int DaysServed)
{
    public int ShortfallDays => Math.Max(0, DaysRequested - DaysServed);
    public bool IsComplete => ShortfallDays == 0;
}

/// <summary>One trading day's bar.</summary>
public sealed record DailyBar(DateOnly Date, decimal Open, decimal High, decimal Low, decimal Close);

/// <summary>One trading day's value.</summary>
public sealed record DailyValue(DateOnly Date, decimal Value);

/// <summary>Daily bars, oldest first.</summary>
public sealed class DailyBarSeries(IList<DailyBar> bars) : ReadOnlyCollection<DailyBar>(bars)
{
    public static DailyBarSeries Of(IEnumerable<DailyBar> bars) => new(bars.ToList());
}

/// <summary>Daily values, oldest first.</summary>
public sealed class DailyValueSeries(IList<DailyValue> values) : ReadOnlyCollection<DailyValue>(values)
{
    public static DailyValueSeries Of(IEnumerable<DailyValue> values) => new(values.ToList());
}
