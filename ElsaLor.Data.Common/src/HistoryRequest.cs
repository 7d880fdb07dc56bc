using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Data.Common;

/// <summary>
/// What history a strategy asks for, as the runner knows it.
/// </summary>
public sealed record HistoryRequest(
    string Root,
    DateOnly FirstRunDate,
    DateOnly LastRunDate,
    HistorySpec Spec)
{
    /// <summary>
    /// The run's volatility-index readings - the `fromVix` envelope.
    /// Empty for a strategy that reads no `fromVix`.
    /// </summary>
    public IReadOnlyList<VolatilityReading> VolatilityReadings { get; init; } = [];
}
