using ElsaLor.Backtesting.Results;
using ElsaLor.Options;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// What one CLI run produces: the engine's result, and the resolved underlying whose exchange timezone the
/// report header is stamped in. <paramref name="Underlying"/> is <c>null</c> when the file cited no underlying.
/// </summary>
/// <param name="Result">The engine's result: the trade log, the per-mark equity curve, and the summary statistics.</param>
/// <param name="Underlying">The resolved underlying whose exchange timezone stamps the report header, or <c>null</c>.</param>
public sealed record BacktestOutcome(BacktestResult Result, OptionUnderlying? Underlying);
