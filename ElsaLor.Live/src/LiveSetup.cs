using System.Globalization;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Live;

/// <summary>What the operator picked on the setup form, resolved — the legs a live run is built from.</summary>
/// <param name="Underlying">The instrument to trade — "SPY", "NDX".</param>
/// <param name="Universe">The chain the run pulls from the broker.</param>
/// <param name="Band">The smaller chain an options spec picks its legs off; null for a non-options instrument.</param>
/// <param name="Cadence">How often the loop ticks.</param>
/// <param name="StrategyKind">What happens each tick.</param>
/// <param name="EntryClass">The entry-class code, kept alongside the underlying.</param>
public sealed record LiveStrategySetup(
    string Underlying,
    OptionSelector Universe,
    OptionSelector? Band,
    Cadence Cadence,
    string StrategyKind,
    string EntryClass);

/// <summary>Folds the account leg and the strategy leg into the setup block the dashboard shows.</summary>
public static class LiveSetupBuilder
{
    /// <summary>
    /// Build the setup the live dashboard describes, from the two forms. This is the single place the account
    /// number, net liq, environment, market-data switch, and the run's line budget are described.
    /// </summary>
    public static LiveSetupDto Build(LiveAccountSetup account, LiveStrategySetup strategy)
    {
        // Both forms are required, and a missing one throws here rather than giving a half-filled
        // summary.
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(strategy);

        // The band and cadence descriptions may be null, and that null is passed on as it is.
        return new LiveSetupDto(
            account.Account,
            account.NetLiquidation,
            account.Currency,
            account.Environment.ToString(),
            account.RequireLiveData,
            strategy.Underlying,
            Describe(strategy.Universe),
            strategy.Band is { } band ? Describe(band) : null,
            Describe(strategy.Cadence),
            strategy.StrategyKind,
            strategy.EntryClass,
            account.MarketDataLines);
    }

    /// <summary>
    /// The contract a selector is written in, restated as the terms the operator chose it in — what the dashboard's
    /// setup block reads. Only what is set is said; a selector left wide open reads as such.
    /// <example>
    /// <code language="c#">
    /// var setup = new OptionSelector { RightFilter = Right.Call,
    ///                                  DteMin = 30, DteMax = 45,
    ///                                  SpotPct = 0.05m, StrikeMin = 440 };
    /// LiveSetupBuilder.Describe(setup);     // "all roots · 30–45 DTE · K ≥440 · ±5% of spot · calls"
    /// LiveSetupBuilder.Describe(new OptionSelector());  // "all roots"
    /// </code>
    /// </example>
    /// </summary>
    public static string Describe(OptionSelector selector)
    {
        // The root part is always present, so the result is never empty. With no root filter it
        // reads "all roots".
        var parts = new List<string>
        {
            selector.RootFilter.Count > 0 ? string.Join(",", selector.RootFilter) : "all roots"
        };

        var dte = Dte(selector);
        if (dte is not null) parts.Add(dte);

        var nearest = Nearest(selector);
        if (nearest is not null) parts.Add(nearest);

        var strikes = Strikes(selector);
        if (strikes is not null) parts.Add(strikes);

        // Any right other than Call reads as "puts".
        if (selector.RightFilter is { } right)
            parts.Add(right == Right.Call ? "calls" : "puts");

        var delta = Delta(selector);
        if (delta is not null) parts.Add(delta);

        return string.Join(" · ", parts);
    }

    /// <summary>How often a cadence ticks, said the way the operator would. Null when it has no clock of its own.</summary>
    /// <example>
    /// <code language="c#">
    /// LiveSetupBuilder.Describe(new Cadence(TimeSpan.FromMinutes(1)));  // "every 1m"
    /// LiveSetupBuilder.Describe(new Cadence(TimeSpan.FromSeconds(1)));  // "every 1s"
    /// </code>
    /// </example>
    public static string? Describe(Cadence cadence)
    {
        if (cadence.Interval is not { } interval) return null;

        // Minutes only when the interval is a whole number of minutes: 90 s reads "every 90s" and
        // 120 s reads "every 2m". The casts truncate, so 1.5 s reads "every 1s".
        return interval.TotalMinutes >= 1 && interval.Ticks % TimeSpan.TicksPerMinute == 0
            ? $"every {(int)interval.TotalMinutes}m"
            : $"every {(int)interval.TotalSeconds}s";
    }

    /// <summary>
    /// Equal bounds collapse to one value, so 30 and 30 read "30 DTE". The four tuple cases cover
    /// every null combination.
    /// </summary>
    private static string? Dte(OptionSelector s) => (s.DteMin, s.DteMax) switch
    {
        (null, null) => null,
        (int lo, int hi) when lo == hi => $"{lo.ToString(CultureInfo.InvariantCulture)} DTE",
        (int lo, int hi) => $"{lo.ToString(CultureInfo.InvariantCulture)}–{hi.ToString(CultureInfo.InvariantCulture)} DTE",
        (int lo, null) => $"≥{lo.ToString(CultureInfo.InvariantCulture)} DTE",
        (null, int hi) => $"≤{hi.ToString(CultureInfo.InvariantCulture)} DTE"
    };

    /// <summary>
    /// Targets are joined in their stored order, so 0 and 7 read "nearest 0/7 DTE".
    /// </summary>
    private static string? Nearest(OptionSelector s)
        => s.HasNearestExpiries
            ? $"nearest {string.Join("/", s.NearestDteTargets.Select(t => t.ToString(CultureInfo.InvariantCulture)))} DTE"
            : null;

    private static string? Strikes(OptionSelector s)
    {
        var parts = new List<string>();

        // Unlike the DTE range, equal strike bounds are not collapsed, so 440 and 440 read "K
        // 440–440".
        var range = (s.StrikeMin, s.StrikeMax) switch
        {
            (null, null) => null,
            (decimal lo, decimal hi) => $"K {Num(lo)}–{Num(hi)}",
            (decimal lo, null) => $"K ≥{Num(lo)}",
            (null, decimal hi) => $"K ≤{Num(hi)}"
        };
        if (range is not null) parts.Add(range);

        // SpotPct is a fraction, so 0.05 reads "±5%" and 0.125 reads "±12.5%".
        if (s.SpotPct is { } pct) parts.Add($"±{(pct * 100m).ToString("0.##", CultureInfo.InvariantCulture)}% of spot");
        if (s.StrikeCountPerSide is { } side) parts.Add($"{side.ToString(CultureInfo.InvariantCulture)} strikes/side");

        // Null when nothing strike-related is set, so Describe adds no empty segment.
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    /// <summary>
    /// Deltas always show two decimals, so 0.3 reads "Δ 0.30".
    /// </summary>
    private static string? Delta(OptionSelector s) => (s.DeltaMin, s.DeltaMax) switch
    {
        (null, null) => null,
        (double lo, double hi) => $"Δ {lo.ToString("0.00", CultureInfo.InvariantCulture)}–{hi.ToString("0.00", CultureInfo.InvariantCulture)}",
        (double lo, null) => $"Δ ≥{lo.ToString("0.00", CultureInfo.InvariantCulture)}",
        (null, double hi) => $"Δ ≤{hi.ToString("0.00", CultureInfo.InvariantCulture)}"
    };

    /// <summary>
    /// At most two decimals, with trailing zeros dropped: 440.00 reads "440" and 442.50 reads
    /// "442.5".
    /// </summary>
    private static string Num(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}
