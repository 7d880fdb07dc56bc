using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Writes a strategy's disclosures from what the author declared in code.
/// Every line named "proven" is read off the declarations, not asserted by the author;
/// running the strategy is what tells you whether that is what it does, and a strategy which only queries the chain and
/// never subscribes to an option streams nothing at all.
/// </summary>
public static class ProvenDisclosures
{
    /// <summary>
    /// Every disclosure this strategy can prove, with a band to disclose when its selectors differ from the envelope.
    /// </summary>
    public static IReadOnlyList<StrategyDisclosure> For(OptionSelector envelope, OptionSelector? band, Cadence cadence)
    {
        var disclosures = new List<StrategyDisclosure>
        {
            Proven($"Trades {Roots(envelope)} options."),
            Expiry(envelope),
        };

        // The nearest-expiries line needs a band, since only a band carries day-count targets.
        if (band is not null && band.HasNearestExpiries) { disclosures.Add(NearestExpiries(band)); }

        // The band, when present, is what the strategy actually streams, so its right and strike
        // filters replace the envelope's.
        disclosures.Add(Rights(band ?? envelope));
        if (EarlyAssignment(envelope) is { } early) { disclosures.Add(early); }
        if (Strikes(band ?? envelope) is { } strikes) { disclosures.Add(strikes); }
        // Passed the band alone, not the envelope: a null band means nothing is streamed up front.
        disclosures.Add(StreamingFootprint(band));
        disclosures.Add(CadenceStatement(cadence));
        return disclosures;
    }

    /// <summary>
    /// The early-assignment note for an underlying whose options the writer may be assigned on before expiry,
    /// so which legs survive past that can be determined rather than assumed.
    /// The envelope decides it whether or not a band narrows it further, since every contract the strategy might stream comes from it and the band can only ever stream fewer.
    /// Null for one with no service description, which is no reason to assert either way.
    /// </summary>
    private static StrategyDisclosure? EarlyAssignment(OptionSelector envelope)
    {
        // An unknown root set yields no note rather than a claim of European style.
        if (!OptionUnderlying.TryForRoots(envelope.RootFilter, out var underlying)) { return null; }

        return underlying!.CanBeAssignedEarly
            ? Proven($"{underlying.Symbol} options are American-style, so a short leg can be assigned before expiry, leaving any long leg that hedged it standing on its own.", risky: true)
            : null;
    }

    private static StrategyDisclosure Proven(string text, bool risky = false) => new("proven", text, risky);

    private static string Roots(OptionSelector envelope)
        => envelope.RootFilter.Count == 0 ? "any" : string.Join(" and ", envelope.RootFilter.Select(r => r.ToString()));

    private static StrategyDisclosure Expiry(OptionSelector envelope)
    {
        // (0, 0) must come before the min == max arm, or same-day expiry would read "expiring in 0
        // days".
        return (envelope.DteMin, envelope.DteMax) switch
        {
            (0, 0) => Proven("Uses contracts expiring the same day."),
            (var min, var max) when min is not null && min == max => Proven($"Uses contracts expiring in {min} days."),
            (var min, var max) when min is not null && max is not null => Proven($"Uses contracts expiring in {envelope.DteMin} to {envelope.DteMax} days."),
            (null, var max) when max is not null => Proven($"Uses contracts expiring in up to {envelope.DteMax} days.", risky: envelope.DteMax > 90),
            (var min, null) when min is not null => Proven($"Uses contracts expiring in at least {envelope.DteMin} days.", risky: true),
            _ => Proven("Uses contracts of any expiry.", risky: true),
        };
    }

    private static StrategyDisclosure NearestExpiries(OptionSelector band)
    {
        var targets = band.NearestDteTargets;
        var text = targets.Count == 1
            ? $"Each day, uses only the expiry closest to {DaysOut(targets[0])}."
            : $"Each day, uses only the expiries closest to {JoinTargets(targets)}.";
        return Proven(text);
    }

    /// <summary>The expiries to hold as prose, spelling the last one rather than trusting the reader to tell the final separator from the others.</summary>
    private static string JoinTargets(IReadOnlyList<int> targets)
    {
        var days = targets.Select(static t => t.ToString(CultureInfo.InvariantCulture)).ToList();
        // Take(Count - 1) leaves the last target for DaysOut, so [0, 7, 30] reads "0, 7 and 30
        // days out". Two or more targets are assumed here, as the single case is handled above.
        return string.Join(", ", days.Take(days.Count - 1)) + " and " + DaysOut(targets[targets.Count - 1]);
    }

    private static string DaysOut(int dte) => dte == 1 ? "1 day out" : $"{dte.ToString(CultureInfo.InvariantCulture)} days out";

    private static StrategyDisclosure Rights(OptionSelector selector)
        => selector.RightFilter switch
        {
            Right.Call => Proven("Calls only."),
            Right.Put => Proven("Puts only."),
            _ => Proven("Calls and puts."),
        };

    private static StrategyDisclosure? Strikes(OptionSelector selector)
    {
        if (selector.SpotPct is { } pct)
        {
            // SpotPct is a fraction: 0.025 becomes "2.5%", trailing zeros dropped by the "0.##"
            // format.
            return Proven($"Only strikes within {(pct * 100m).ToString("0.##", CultureInfo.InvariantCulture)}% of the index level.");
        }

        if (selector.StrikeCountPerSide is { } nearest)
        {
            return Proven($"Only the {nearest} nearest strikes either side of the index level.");
        }

        if (selector.StrikeMin is { } min && selector.StrikeMax is { } max)
        {
            return Proven($"Only strikes between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}.");
        }

        return null;
    }

    /// <summary>
    /// What the strategy will stream, from what it declared: which options, over which range, for how many expiries.
    /// This is what decides whether a live run stays inside a data budget, so it is stated wherever it can be proven;
    /// a range expressed as a strike increment or a spot percentage is proven too, but only as a shape, because the count is not known until the run reads the chain.
    /// </summary>
    private static StrategyDisclosure StreamingFootprint(OptionSelector? band)
    {
        if (band is null)
        {
            // An unbanded strategy streams nothing up front: it reads the chain the way a one-off scan does, and subscribes to an option only when a decision turns on it.
            return Proven("Streams no contracts until it subscribes to them at runtime.");
        }

        // No right filter means calls and puts, so each strike streams two contracts.
        var kinds = band.RightFilter is null ? 2 : 1;

        if (band.StrikeCountPerSide is { } nearest)
        {
            // Both sides of spot times each right: 5 strikes per side with both rights gives 5 * 2
            // * 2 = 20 contracts per expiry.
            var perExpiry = nearest * 2 * kinds;
            var expiries = band.NearestDteTargets.Count;
            var scope = expiries switch
            {
                0 => $"up to {perExpiry} contracts per expiry.",
                1 => $"up to {perExpiry} contracts on its one expiry.",
                _ => $"up to {perExpiry} contracts per expiry, so up to {perExpiry * expiries} across its {expiries} expiries.",
            };
            return Proven($"Streams the {nearest} nearest strikes either side of spot, {scope}");
        }

        if (band.SpotPct is { } pct)
        {
            return Proven($"Streams every strike within {(pct * 100m).ToString("0.##", CultureInfo.InvariantCulture)}% of spot. The number of strikes varies with spot.");
        }

        if (band.StrikeMin is { } min && band.StrikeMax is { } max)
        {
            return Proven($"Streams every strike between {min.ToString(CultureInfo.InvariantCulture)} and {max.ToString(CultureInfo.InvariantCulture)}. The number of strikes depends on the strike increment.");
        }

        // One-sided ranges are checked only after the two-sided case, and flagged risky as their
        // count has no upper bound.
        if (band.StrikeMin is { } atLeast)
        {
            return Proven($"Streams every strike at or above {atLeast.ToString(CultureInfo.InvariantCulture)}. The number of strikes depends on the strike increment.", risky: true);
        }

        if (band.StrikeMax is { } atMost)
        {
            return Proven($"Streams every strike at or below {atMost.ToString(CultureInfo.InvariantCulture)}. The number of strikes depends on the strike increment.", risky: true);
        }

        // No strike limit at all streams the whole catalog for the expiries, so it is always
        // flagged risky.
        return Proven("Streams every strike in the catalog for its expiries.", risky: true);
    }

    /// <summary>From the cadence the strategy declared.</summary>
    private static StrategyDisclosure CadenceStatement(Cadence cadence)
        => cadence.Interval is { } interval
            ? Proven($"Reconsiders its position every {Humanise(interval)}.")
            : Proven("Acts only at the times it schedules, not on every price update.");

    /// <summary>A cadence is whole minutes or whole seconds everywhere it appears, so that unit is what the reader sees.</summary>
    private static string Humanise(TimeSpan interval)
        => interval.TotalMinutes >= 1 ? Pluralize(interval.TotalMinutes, "minute") : Pluralize(interval.TotalSeconds, "second");

    private static string Pluralize(double value, string unit)
    {
        var amount = value.ToString("0.##", CultureInfo.InvariantCulture);
        // Compared after formatting, so 1.004 also prints as singular "1".
        return amount == "1" ? "1 " + unit : amount + " " + unit + "s";
    }
}
