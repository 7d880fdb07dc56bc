using System;

namespace ElsaLor.Backtesting.Results;

/// <summary>
/// One sample of the underlying — in the simulation, the chart's own close of the resolution
/// selected for the run.
/// </summary>
/// <param name="Time">The open time of the resolution bar.</param>
/// <param name="Price">The resolution bar's close.</param>
public sealed record UnderlyingPoint(DateTimeOffset Time, decimal Price);
