using ElsaLor.Backtesting.Plots;
using ElsaLor.Contracts;
using ElsaLor.Core.Orders;

namespace ElsaLor.Cli.Output;

/// <summary>
/// Maps engine <see cref="PlotSeries"/> to chunked, kind-tagged <see cref="PlotEvent"/>s. Each
/// series is streamed in bounded chunks of <see cref="ChunkSize"/> so a long run's indicator
/// history crosses as many small events rather than one oversized one. A series with no samples
/// emits nothing, and a run with no ordered trade emits none at all, so the indicator traces
/// describe only the days you actually traded.
/// </summary>
public static class PlotEventMapper
{
    /// <summary>Samples per emitted event. Bounded so each event stays small on the wire.</summary>
    public const int ChunkSize = 200;

    /// <summary>
    /// Trade days are computed in marketZone, so a fill late in the evening UTC counts toward the
    /// market's local date, not the UTC date.
    /// </summary>
    public static IEnumerable<PlotEvent> From(
        IReadOnlyList<PlotSeries> plots,
        IReadOnlyList<Fill> fills,
        TimeZoneInfo marketZone)
    {
        // No ordered trade, nothing to draw: a run that never traded emits no indicator traces.
        if (plots.Count == 0 || fills.Count == 0) yield break;

        // Keep only the market days something actually traded, so the indicator traces describe
        // those days and not the whole scheduled range.
        var tradeDays = fills
            .Select(f => TimeZoneInfo.ConvertTime(f.Time, marketZone).Date)
            .ToHashSet();

        foreach (var series in plots)
        {
            var chunk = new List<PlotPointDto>(ChunkSize);
            foreach (var sample in series.Samples)
            {
                // Samples on days with no fill are dropped before chunking, so chunks hold only
                // kept samples.
                if (!tradeDays.Contains(TimeZoneInfo.ConvertTime(sample.At, marketZone).Date)) continue;
                chunk.Add(new PlotPointDto(sample.At, sample.Value));
                if (chunk.Count < ChunkSize) continue;

                // With 450 kept samples, this yields events of 200, 200 and then 50 from the
                // trailing flush.
                yield return new PlotEvent(series.Series, series.Ordinal, chunk);
                // A fresh list per event: the yielded one now belongs to that event.
                chunk = new List<PlotPointDto>(ChunkSize);
            }

            // Flushes the remainder. A series whose samples all fall on untraded days emits
            // nothing.
            if (chunk.Count > 0) yield return new PlotEvent(series.Series, series.Ordinal, chunk);
        }
    }
}
