using System;



namespace ElsaLor.Backtesting;

/// <summary>
/// A point of a run that has finished.
/// </summary>
/// <param name="Date">The trading day that finished.</param>
/// <param name="TradingDaysDone">How many trading days have finished so far.</param>
/// <param name="Equity">The portfolio's equity after that day.</param>
public readonly record struct BacktestProgress(
    DateOnly Date,
    int TradingDaysDone,
    decimal Equity);
