using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Premium→spread selection (spec §2.5). Short side at the credit band, then pick:
/// credit (highest unless Dir=least), width (narrowest unless Dir=wide),
/// otm (farthest from spot unless Dir=least = nearest), delta (closest to |Target|).
/// </summary>
public static class PremiumSpreadSelection
{
    public static VerticalSpread? Choose(IEnumerable<OptionQuote> candidates, decimal spot, PremiumSpreadSelect ps)
    {
        // Candidates must meet the minimum credit and maximum width, the credit ceiling, and an
        // out-of-the-money short strike. With no survivors there is no spread to pick.
        var ok = VerticalFinder.Find(candidates, ps.Min, ps.MaxWidth)
            .Where(s => s.Credit <= ps.Max)
            .Where(s => ShortIsOtm(s, spot))
            .ToList();
        if (ok.Count == 0) return null;

        // A null or blank key skips sorting. An unknown key does the same, so the finder's own
        // order decides.
        var key = (ps.Pick.Key ?? "").Trim().ToLowerInvariant();
        var dir = (ps.Pick.Dir ?? "").Trim().ToLowerInvariant();
        // A missing target counts as 0. The absolute value lets a negative put delta match
        // AbsShortDelta.
        var target = Math.Abs(ps.Pick.Target ?? 0);

        IEnumerable<VerticalSpread> ordered = key switch
        {
            "credit" => dir == "least" ? ok.OrderBy(s => s.Credit) : ok.OrderByDescending(s => s.Credit),
            "width"  => dir == "wide" ? ok.OrderByDescending(s => s.WingWidth) : ok.OrderBy(s => s.WingWidth),
            "otm"    => dir == "least" ? ok.OrderBy(s => Math.Abs(spot - s.Short.Strike)) : ok.OrderByDescending(s => Math.Abs(spot - s.Short.Strike)),
            "delta"  => ok.OrderBy(s => Math.Abs(s.AbsShortDelta - target)),
            _        => ok
        };
        return ordered.First();
    }

    /// <summary>
    /// A short strike equal to spot counts as out of the money on both sides.
    /// </summary>
    private static bool ShortIsOtm(VerticalSpread s, decimal spot)
        => s.Right == Right.Call ? s.Short.Strike >= spot : s.Short.Strike <= spot;
}
