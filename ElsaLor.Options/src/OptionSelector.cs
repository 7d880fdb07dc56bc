using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// A set of option contracts, described rather than listed: roots, a right, a DTE window or DTE
/// targets, and strike limits around spot. A strategy returns one as its universe (the envelope,
/// the widest set the run may touch) and one as its band (what streams); data sources resolve it
/// against the listed contracts each day.
/// </summary>
/// <remarks>Start from <see cref="All"/> and chain: <c>OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 45)</c>.
/// Each call returns a copy.</remarks>
public sealed record OptionSelector : UniverseSpec
{
    /// <summary>No filter at all: every root, both rights, any expiry and strike.</summary>
    public static OptionSelector All { get; } = new();

    /// <summary>The roots admitted; empty admits every root.</summary>
    public IReadOnlyList<Root> RootFilter { get; init; } = [];

    /// <summary>The right admitted; null admits calls and puts.</summary>
    public Right? RightFilter { get; init; }

    /// <summary>The lowest days to expiry admitted; a missing floor is 0.</summary>
    public int? DteMin { get; init; }

    /// <summary>The highest days to expiry admitted.</summary>
    public int? DteMax { get; init; }

    /// <summary>Keeps strikes within this fraction of spot either side: 0.03 is ±3%.</summary>
    public decimal? SpotPct { get; init; }

    public decimal? StrikeMin { get; init; }
    public decimal? StrikeMax { get; init; }

    /// <summary>Keeps the n strikes nearest spot on each side, per root, expiry and right.</summary>
    public int? StrikeCountPerSide { get; init; }

    public double? DeltaMin { get; init; }
    public double? DeltaMax { get; init; }

    /// <summary>The DTE targets of <see cref="OptionChainExtensions.NearestExpiries"/>, in the order given.</summary>
    public IReadOnlyList<int> NearestDteTargets { get; init; } = [];

    public bool HasNearestExpiries => NearestDteTargets.Count > 0;

    /// <summary>How far out this selector reaches: its DTE ceiling, else its furthest target.</summary>
    public int MaxDaysToExpiry => DteMax
        ?? (HasNearestExpiries ? NearestDteTargets.Max()
            : throw new InvalidOperationException("This selector has no DTE ceiling: bound it with DteBetween(min, max) or Dte(n)."));

    public OptionSelector Roots(params Root[] roots) => this with { RootFilter = [.. roots] };

    /// <summary>A single day to expiry.</summary>
    public OptionSelector Dte(int dte) => this with { DteMin = dte, DteMax = dte };

    /// <summary>Days to expiry from <paramref name="min"/> to <paramref name="max"/>, both included.</summary>
    public OptionSelector DteBetween(int min, int max) => this with { DteMin = min, DteMax = max };

    public OptionSelector AroundSpot(decimal pct) => this with { SpotPct = pct };

    public OptionSelector ForRight(Right right) => this with { RightFilter = right };

    /// <summary>The expiries <see cref="Resolve"/> can pick from on <paramref name="day"/>.</summary>
    public (DateOnly From, DateOnly To) ExpiryWindow(DateOnly day) =>
        (day.AddDays(Math.Max(0, DteMin ?? 0)), day.AddDays(MaxDaysToExpiry));

    /// <summary>
    /// Checks this selector as a universe: it names its roots, has a DTE ceiling, and carries no
    /// expiry targets, which belong on the band.
    /// </summary>
    public void ValidateAsEnvelope(string paramName)
    {
        if (RootFilter.Count == 0)
            throw new ArgumentException("An option universe must name at least one root: chain .Roots(...).", paramName);
        if (DteMax is null)
            throw new ArgumentException("An option universe needs a DTE ceiling: chain .DteBetween(min, max) or .Dte(n).", paramName);
        if (HasNearestExpiries)
            throw new ArgumentException("NearestExpiries belongs on the band (DefineBand), not on the universe; " +
                "the universe keeps a DTE window whose ceiling sits past the longest target.", paramName);
        ValidateShape(paramName);
    }

    /// <summary>
    /// Checks that this band or subscription fits inside <paramref name="envelope"/>: its roots, its
    /// right, and its DTE window or targets. A null envelope bounds nothing.
    /// </summary>
    public void ValidateUnder(OptionSelector? envelope, string paramName)
    {
        ValidateShape(paramName);
        if (envelope is null) return;

        if (RootFilter.Except(envelope.RootFilter).ToArray() is { Length: > 0 } outside && envelope.RootFilter.Count > 0)
            throw new ArgumentException($"Root(s) [{string.Join(", ", outside)}] are outside the universe's roots " +
                $"[{string.Join(", ", envelope.RootFilter)}].", paramName);
        if (envelope.RightFilter is { } right && RightFilter != right)
            throw new ArgumentException($"The universe holds only {right}s, so this must too: chain .ForRight(Right.{right}).", paramName);

        var (floor, ceiling) = (envelope.DteMin ?? 0, envelope.MaxDaysToExpiry);
        var (low, high) = (DteMin ?? 0, DteMax ?? (HasNearestExpiries ? NearestDteTargets.Max() : int.MaxValue));
        if (low < floor || high > ceiling || NearestDteTargets.Any(t => t < floor || t > ceiling))
            throw new ArgumentException($"This reaches DTE {low} to {(high == int.MaxValue ? "any" : high)}" +
                (HasNearestExpiries ? $" (targets {string.Join(", ", NearestDteTargets)})" : "") +
                $", outside the universe's DTE {floor} to {ceiling}.", paramName);
    }

    private void ValidateShape(string paramName)
    {
        if (DteMin < 0 || DteMin > DteMax || NearestDteTargets.Any(t => t < 0))
            throw new ArgumentException($"DTE bounds must satisfy 0 <= min <= max (got {DteMin} to {DteMax}).", paramName);
        if (SpotPct <= 0 || StrikeCountPerSide <= 0 || StrikeMin > StrikeMax)
            throw new ArgumentException("Strike limits must be positive, with StrikeMin <= StrikeMax.", paramName);
    }

    /// <summary>
    /// The candidates this selects on <paramref name="day"/> with the underlying at
    /// <paramref name="spot"/>: by root, right and DTE window; with targets, only the expiry nearest
    /// each target (a tie goes to the later one) plus the <paramref name="held"/> expiries still in
    /// the window; then the strike limits around spot.
    /// </summary>
    public IReadOnlyList<OptionContract> Resolve(
        IEnumerable<OptionContract> candidates, decimal spot, DateOnly day, IReadOnlySet<DateOnly>? held = null)
    {
        int Dte(DateOnly expiry) => expiry.DayNumber - day.DayNumber;

        var inWindow = candidates.Where(c =>
                (RootFilter.Count == 0 || RootFilter.Contains(c.Root))
                && (RightFilter is null || c.Right == RightFilter)
                && Dte(c.Expiry) >= Math.Max(0, DteMin ?? 0)
                && (DteMax is null || Dte(c.Expiry) <= DteMax))
            .ToList();

        if (HasNearestExpiries && inWindow.Count > 0)
        {
            var expiries = inWindow.Select(c => c.Expiry).Distinct().ToList();
            var kept = NearestDteTargets
                .Select(t => expiries.OrderBy(e => Math.Abs(Dte(e) - t)).ThenByDescending(e => e).First())
                .ToHashSet();
            if (held is not null) kept.UnionWith(held);
            inWindow.RemoveAll(c => !kept.Contains(c.Expiry));
        }

        return inWindow
            .Where(c => (SpotPct is null || Math.Abs(c.Strike - spot) <= SpotPct * spot)
                && (StrikeMin is null || c.Strike >= StrikeMin)
                && (StrikeMax is null || c.Strike <= StrikeMax))
            .GroupBy(c => (c.Root, c.Expiry, c.Right))
            .SelectMany(g => StrikeCountPerSide is { } n
                ? g.Where(c => c.Strike < spot).OrderByDescending(c => c.Strike).Take(n)
                    .Concat(g.Where(c => c.Strike >= spot).OrderBy(c => c.Strike).Take(n))
                : g)
            .ToList();
    }
}
