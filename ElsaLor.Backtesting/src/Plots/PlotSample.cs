using System;
using System.Collections.Generic;

namespace ElsaLor.Backtesting.Plots;

/// <summary>One plotted value at an instant.</summary>
/// <param name="At">The instant the value was recorded against.</param>
/// <param name="Value">A number, or <c>null</c> — a null point breaks the line.</param>
public sealed record PlotSample(DateTimeOffset At, decimal? Value);

/// <summary>One named series of plotted values, in the order the run first plotted them.</summary>
/// <param name="Series">The name the strategy used.</param>
/// <param name="Ordinal">The series' position among the run's series, from 0.</param>
/// <param name="Samples">Its samples, in the order they were recorded.</param>
public sealed record PlotSeries(string Series, int Ordinal, IReadOnlyList<PlotSample> Samples);
