using ElsaLor.Contracts;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// The history a strategy declares in DefineHistory: which daily <see cref="Series"/> over how
/// many trading days before each day, and how many days of 1-minute closes warm its indicators.
/// </summary>
public sealed record HistorySpec
{
    public static HistorySpec None { get; } = new();

    public static HistorySpec Of(int lookbackDays, HistorySeries series) => new() { LookbackDays = lookbackDays, Series = series };

    public HistorySeries Series { get; init; }
    public int LookbackDays { get; init; }
    public int WarmupDays { get; init; }

    public bool WantsAnything => Series != HistorySeries.None || WarmupDays > 0;

    /// <summary>The volatility indices the declared series need readings of.</summary>
    public IReadOnlySet<VolatilityIndex> VolatilityIndices =>
        Series.HasFlag(HistorySeries.Vix) ? new HashSet<VolatilityIndex> { VolatilityIndex.Vix } : new HashSet<VolatilityIndex>();

    /// <summary>Refuses a declaration no source could serve.</summary>
    public void Validate()
    {
        if (LookbackDays < 0 || WarmupDays < 0)
            throw new RunRefusedException("InvalidHistorySpec",
                $"DefineHistory declared {LookbackDays} lookback day(s) and {WarmupDays} warm-up day(s); neither may be negative.");
        if (Series != HistorySeries.None && LookbackDays == 0)
            throw new RunRefusedException("InvalidHistorySpec",
                $"DefineHistory asked for {Series} over 0 days; declare at least one lookback day in HistorySpec.Of.");
    }
}
