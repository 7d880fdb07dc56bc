/*
 * Nonzero option positions are grouped by root and expiry, and each group holding a short leg is
 * charged once. Its short legs are priced by UncoveredOf, which pairs calls against puts through
 * ShortCombination, and that figure is capped by MaxPotentialLoss over all the group's legs, longs
 * included. Group charges are summed, and the assessment is marked incomplete when a short leg has
 * no mark. The asset class captured at construction is the only state, and it feeds every
 * per-contract requirement.
 */
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Options.Margin;

/// <summary>
/// The Reg T-style uncovered-option requirement: each root+expiry group holding short option
/// legs is charged the smaller of its combined uncovered short requirement and its
/// <see cref="MaxPotentialLoss"/> (only the maximum loss when a short leg has no mark, only the
/// uncovered requirement when the loss is unbounded). The portfolio requirement is the sum over
/// groups; groups without shorts are not charged.
/// </summary>
public sealed class RegTOptionMarginModel : IMarginModel<OptionMarket>
{
    private readonly UnderlyingAssetClass _assetClass;

    public RegTOptionMarginModel(OptionUnderlying underlying)
    {
        ArgumentNullException.ThrowIfNull(underlying);
        _assetClass = underlying.AssetClass;
    }

    /// <inheritdoc />
    public MarginAssessment Assess(IReadOnlyDictionary<IInstrument, int> positions, OptionMarket market)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(market);

        var legs = positions
            .Where(kv => kv.Value != 0 && kv.Key is OptionContract)
            .Select(kv => ((OptionContract)kv.Key, kv.Value))
            .ToList();
        if (legs.Count == 0)
        {
            return MarginAssessment.None;
        }

        var spot = market.Underlying;
        if (spot <= 0m)
        {
            // Without a positive underlying price nothing can be charged, so the result is zero,
            // flagged incomplete and carries no groups.
            return new(0m, false, []);
        }

        var groups = new List<MarginGroup>();
        bool complete = true;

        // Grouping by expiry matters because MaxPotentialLoss throws when its legs span more than
        // one expiry.
        foreach (var group in legs.GroupBy(l => (l.Item1.Root, l.Item1.Expiry)))
        {
            var members = group.ToList();
            var shorts = members.Where(l => l.Item2 < 0).ToList();
            if (shorts.Count == 0)
            {
                continue;
            }

            var (uncovered, quoted) = UncoveredOf(shorts, market, spot);
            complete &= quoted;
            var mpl = MaxPotentialLoss.Compute(members);
            // Example: uncovered 1500 and maximum loss 800 gives 800. If a short is unquoted, 800
            // is still used, since the uncovered figure omits that leg. A null loss (net short
            // calls) falls back to 1500.
            var amount = mpl is { } m ? (quoted ? Math.Min(uncovered, m) : m) : uncovered;
            groups.Add(new(Label(members, shorts), amount, [.. members.Select(l => l.Item1)]));
        }

        return new(groups.Sum(g => g.Requirement), complete, groups);
    }

    private ( decimal Uncovered, bool Quoted) UncoveredOf(
        IReadOnlyList<(OptionContract Contract, int Contracts)> shorts,
        OptionMarket market,
        decimal spot)
    {
        var calls = new List<ShortCombination.Leg>();
        var puts = new List<ShortCombination.Leg>();
        var complete = true;

        foreach (var (c, k) in shorts)
        {
            // An unmarked short is left out of both sides and clears the completeness flag.
            var mark = MarkPrice.From(market.GetQuote(c));
            if (mark is null)
            {
                complete = false;
                continue;
            }

            var requirement = UncoveredRequirement.ForOneContract(c, mark.Value, spot, _assetClass);
            // Shorts carry negative counts, and ShortCombination ignores legs whose count is not
            // positive, so the absolute value is passed.
            var leg = new ShortCombination.Leg(requirement, mark.Value * c.Multiplier, Math.Abs(k));
            (c.Right == Right.Call ? calls : puts).Add(leg);
        }

        return (ShortCombination.Requirement(calls, puts), complete);
    }

    private static string Label(IReadOnlyList<(OptionContract Contract, int Contracts)> legs, IReadOnlyList<(OptionContract Contract, int Contracts)> shorts)
    {
        var first = legs[0].Contract;
        // With a single leg, that leg is the group's only short.
        return legs.Count == 1
            ? $"uncovered short {first.Right.ToString().ToLowerInvariant()} {first.Root} {first.Strike:0.##} {first.Expiry:yyyy-MM-dd}"
            : $"{legs.Count}-leg {first.Root} {first.Expiry:yyyy-MM-dd} group " +
              $"({shorts.Count} short)";
    }
}
