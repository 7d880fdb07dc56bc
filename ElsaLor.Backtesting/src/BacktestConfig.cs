using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

/// <summary>
/// Startup configuration for a <see cref="BacktestEngine"/>.
/// </summary>
public sealed record BacktestConfig
{
    /// <summary>Cash on hand at bar 0. Must be non-negative.</summary>
    public decimal StartingCapital { get; init; } = 100_000m;

    /// <summary>
    /// When <c>true</c>, the engine proactively adjusts <see cref="StartingCapital"/> up if
    /// the chart's natural notional at bar 0 exceeds it. Disabled by default — if natural notional
    /// exceeds capital, the strategy's reservation system will reject the over-leveraged signal at
    /// runtime instead of the engine silently rewriting the user's configured starting capital.
    /// </summary>
    public bool FitStartingCapital { get; init; } = false;

    /// <summary>When on-bar-close or next-bar-open fill timing applies.</summary>
    public FillTiming FillTiming { get; init; }

    /// <summary>
    /// Where the Backtest's own diagnostic logging should land. Defaults to
    /// <see cref="NullStrategyLogger"/> — the library does NOT print to stdout/stderr by default.
    /// </summary>
    public IStrategyLogger Logger { get; init; } = NullStrategyLogger.Instance;

    /// <summary>
    /// Optional per-bar progress sink. Wrap a <c>System.IO.TextWriter</c> to get back console progress.
    /// Progress is OPTIONAL — null disables it entirely.
    /// </summary>
    public IProgress<BacktestProgress>? Progress { get; init; } = null;
}
