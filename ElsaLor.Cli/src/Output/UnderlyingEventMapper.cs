using ElsaLor.Backtesting.Results;
using ElsaLor.Contracts;
using ElsaLor.Core.Orders;

namespace ElsaLor.Cli.Output;

/// <summary>
/// Maps the engine's driving underlying series (<see cref="BacktestResult.UnderlyingCurve"/>) to
/// chunked <see cref="UnderlyingEvent"/>s. Streamed in bounded chunks of <see cref="ChunkSize"/>;
/// an empty series emits nothing. Like the indicator plots, this is narrowed to the market days
/// something actually traded, so it describes those market days and nothing else.
/// </summary>
public static class UnderlyingEventMapper
{
    /// <summary>
    /// Same chunk size as the plot events. Each chunk is at most this many samples.
    /// </summary>
    public const int ChunkSize = 200;

    public static IEnumerable<UnderlyingEvent> From(
        IReadOnlyList<UnderlyingPoint> curve,
        IReadOnlyList<Fill> fills,
        string symbol,
        string source,
        TimeZoneInfo marketZone)
    {
        // No ordered trade, nothing to draw: a run that never traded emits no underlying series.
        if (curve.Count == 0 || fills.Count == 0) yield break;

        // Keep only the market days something actually traded.
        var tradeDays = fills
            .Select(f => TimeZoneInfo.ConvertTime(f.Time, marketZone).Date)
            .ToHashSet();

        var chunk = new List<UnderlyingSampleDto>(ChunkSize);
        foreach (var p in curve)
        {
            // Trade days are compared as market-zone dates, matching the filter used for plots.
            if (!tradeDays.Contains(TimeZoneInfo.ConvertTime(p.Time, marketZone).Date)) continue;
            chunk.Add(new UnderlyingSampleDto(p.Time, p.Price));
            if (chunk.Count < ChunkSize) continue;
            yield return new UnderlyingEvent(symbol, source, chunk);
            // A new list is needed because the yielded event keeps a reference to the old one.
            chunk = new List<UnderlyingSampleDto>(ChunkSize);
        }

        // Emits the final partial chunk. For example, 201 kept points give one event of 200 and
        // one event of 1.
        if (chunk.Count > 0) yield return new UnderlyingEvent(symbol, source, chunk);
    }
}
