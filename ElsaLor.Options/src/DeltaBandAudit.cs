using System.Globalization;

namespace ElsaLor.Options;

/// <summary>
/// Keeps track of delta-targeted lookups whose target lay outside every delta the chain listed
/// for that right and expiry, and says so: once on the first such lookup, and once more at the
/// run's end when there were several.
/// </summary>
public sealed class DeltaBandAudit
{
    private readonly Action<string> _warn;
    private string? _first;

    public DeltaBandAudit(Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(warn);
        _warn = warn;
    }

    /// <summary>Lookups in this run whose delta target the streamed strikes did not reach.</summary>
    public int Count { get; private set; }

    /// <summary>Warns with the total and the first miss when the run had more than one.</summary>
    public void ReportRunEnd()
    {
        if (Count < 2) return;

        _warn($"{Count} delta lookups in this run asked for a delta outside the strikes streamed, and " +
              $"took the nearest strike instead. The first: {_first}.");
    }

    internal void Record(Right right, DateOnly expiry, double target, OptionQuote found)
    {
        Count++;

        var what = $"ByDelta({Num(target)}, {right}) in expiry " +
                   $"{expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} found strike " +
                   $"{found.Strike.ToString("0.##", CultureInfo.InvariantCulture)} at delta {Num(found.Delta)}";
        _first ??= what;

        if (Count > 1) return;

        _warn($"{what}: the target lies outside every delta streamed for that right and expiry, so the " +
              "nearest strike stands in for it. Widen the band (AroundSpot, or more strikes per side) so " +
              "the strikes at that delta stream.");
    }

    private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
