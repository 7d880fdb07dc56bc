namespace ElsaLor.Backtesting.Results;

/// <summary>Portfolio value sampled at one instant.</summary>
public sealed record EquityPoint(DateTimeOffset Time, decimal Equity);
