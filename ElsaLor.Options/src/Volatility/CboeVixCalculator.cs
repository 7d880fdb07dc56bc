using ElsaLor.Core.MarketData;

namespace ElsaLor.Options.Volatility;

/// <summary>
/// The result of evaluating the CBOE VIX methodology for a single expiry. Exposed so that tests —
/// and intrepid reproducers who go hunting for differences against the published index — can drill
/// into the intermediate outputs of the calculation.
/// </summary>
/// <param name="Forward">The forecast index level <c>F</c> implied by put/call parity.</param>
/// <param name="K0">The strike immediately at or below the forward.</param>
/// <param name="Variance">The term's sigma-squared, as produced by the <c>(2/T)</c>-scaled strip sum.</param>
/// <param name="StrikesUsed">The number of strikes the strip covered.</param>
/// <param name="LowestStrike">The lowest strike retained in the strip.</param>
/// <param name="HighestStrike">The highest strike retained in the strip.</param>
public sealed record VixTermResult(
    double Forward,
    decimal K0,
    double Variance,
    int StrikesUsed,
    decimal LowestStrike,
    decimal HighestStrike);

/// <summary>
/// The CBOE VIX methodology — the <c>sigma^2</c> calculation from the published white paper.
/// </summary>
/// <remarks>
/// <para>
/// For a single expiry <c>T</c> (in years), with a risk-free rate <c>R</c> and the quoted strike chain:
/// </para>
/// <list type="number">
///   <item>Take the quoted strike whose call and put mids are closest together and forecast the index level <c>F = K + e^(R*T)*(C(K) - P(K))</c> from it. <c>K0</c> is the highest strike at or below <c>F</c>.</item>
///   <item>Select out-of-the-money options: puts below <c>K0</c>, calls above <c>K0</c>, and the average of the two at <c>K0</c> itself. A wing stops after two consecutive strikes with no usable quote.</item>
///   <item>Drop the term when either wing holds fewer than 10 strikes.</item>
///   <item>Compute <c>sigma^2 = (2/T) * sum[ (deltaK_i / K_i^2) * e^(R*T) * Q(K_i) ] - (1/T) * (F/K0 - 1)^2</c>, where <c>deltaK_i = (K_{i+1} - K_{i-1}) / 2</c> (one-sided at the ends of the strip) and <c>Q(K_i)</c> is the mid of the selected option at that strike.</item>
/// </list>
/// <para>
/// All quoted strikes that survive the two-consecutive-misses rule are used; strikes without a
/// usable quote are skipped and count towards that rule.
/// </para>
/// <para>
/// <strong>The two-term index.</strong> VIX weights the near- and next-term variances to a
/// constant 30-day average:
/// <c>VIX = 100 * sqrt[ ( T1*sigma1^2*(NT2 - 43200)/(NT2 - NT1) + T2*sigma2^2*(43200 - NT1)/(NT2 - NT1) ) * (365/30) ]</c>,
/// with <c>NT</c> in minutes (<c>525,600</c> per year, <c>43,200</c> in 30 days). The near term must
/// settle at or before 30 days and the next term at or after. When only one expiry is used, it must
/// lie within one day (1,440 minutes) of the 30-day mark.
/// </para>
/// </remarks>
public static class CboeVixCalculator
{
    /// <summary>Minutes in 30 days.</summary>
    public const int TargetMinutes = 43200;

    /// <summary>Minutes per 365-day year.</summary>
    public const int MinutesPerYear = 525600;

    /// <summary>
    /// The tolerance in minutes. A term within this many minutes of 30 days qualifies
    /// for the single-term form.
    /// </summary>
    public const int SingleTermToleranceMinutes = 1440;

    /// <summary>
    /// The minimum number of strikes each out-of-the-money wing must retain. Below this threshold
    /// the term is not computed.
    /// </summary>
    public const int MinStrikesPerWing = 10;

    /// <summary>
    /// Evaluates the VIX variance for a single expiry. Returns <c>null</c> when the strip fails
    /// the 10-strike minimum, the time to settlement is not positive, or the math
    /// does not produce a finite positive result.
    /// </summary>
    /// <param name="term">The expiry to evaluate.</param>
    /// <returns>The full intermediate result, or <c>null</c> if the strip did not qualify.</returns>
    public static VixTermResult? Term(VixTerm term)
    {
        // Minutes convert to years on a 365-day basis, so 43,200 minutes is 30/365, about 0.0822
        // years.
        var tYears = term.MinutesToSettlement / (double)MinutesPerYear;

        // Parity is unusable at or before expiry and the methodology has no answer there, so
        // neither does this calculator — better a clean null than a degenerate variance.
        if (!(tYears > 0) || double.IsInfinity(tYears))
        {
            return null;
        }

        // The growth factor e^(R*T) is computed once and reused by the forward and by every strip
        // term; with R = 0.05 and T = 30/365 it is about 1.0041.
        var erT = Math.Exp(term.AnnualRate * tYears);
        // Every later step indexes by position and assumes ascending strikes, so the order is
        // fixed here before any lookup.
        var strikes = term.Strikes.OrderBy(s => s.Strike).ToList();

        // Step 1 — the quoted strike with the narrowest call/put mid spread sets the forecast index level F.
        var atm = ClosestMids(strikes);
        if (atm is null)
        {
            return null;
        }

        // ClosestMids only returns strikes where both mids exist, so these null-forgiving reads
        // always hold a value. Example: K = 4000, call mid 52, put mid 48 and e^(R*T) = 1.0041
        // give F of about 4004.02.
        var forward = (double)atm.Value.Strike + erT * (Mid(atm.Value.Call)!.Value - Mid(atm.Value.Put)!.Value);

        // K0 is the strike at or below the forward. `strikes` is sorted ascending,
        // so the last strike sitting at or below the forward IS K0. A chain whose lowest quoted
        // strike is already above its own forward has no K0 at all, so return null.
        var k0Index = strikes.FindLastIndex(s => (double)s.Strike <= forward);
        // A forward below the lowest quoted strike leaves no strike at or below it, and the term
        // cannot be evaluated.
        if (k0Index < 0)
        {
            return null;
        }

        var k0 = strikes[k0Index].Strike;

        // Step 2 — select out-of-the-money options (puts below K0, calls above K0, average at
        // K0) wing by wing, stopping a wing once two consecutive strikes carry no usable quote.
        var strip = new List<(decimal Strike, double Q)>();
        // The put wing is appended walking downward from K0, so it arrives in descending strike
        // order.
        AddWing(strip, strikes, k0Index, step: -1, side: static s => s.Put);
        // Reversing restores ascending order before K0 and the call wing are appended, which
        // StrikeInterval depends on.
        strip.Reverse();
        // The count is taken before the K0 entry is added, so K0 never counts toward the put
        // wing's minimum.
        var putCount = strip.Count;

        // The K0 strike's Q is the average of whichever call and put mids exist there.
        var atmMids = new[] { Mid(strikes[k0Index].Call), Mid(strikes[k0Index].Put) }.Where(m => m.HasValue).Select(m => m!.Value).ToList();
        // If neither side at K0 has a usable mid, K0 is left out of the strip and its neighbours'
        // intervals widen to span it.
        if (atmMids.Count > 0)
        {
            strip.Add((k0, atmMids.Average()));
        }

        // Recording the count here means strip.Count - callStart counts only the call wing.
        var callStart = strip.Count;
        AddWing(strip, strikes, k0Index, step: 1, side: static s => s.Call);

        // Step 3 — each wing must carry at least ten strikes; the K0 strike is counted on
        // neither side.
        if (putCount < MinStrikesPerWing || strip.Count - callStart < MinStrikesPerWing)
        {
            return null;
        }

        // StrikeInterval reads a neighbour at index 1, so at least two entries are required; the
        // wing minimum already implies this.
        if (strip.Count < 2)
        {
            return null;
        }

        // Step 4 — sum((deltaK_i / K_i^2) * e^(R*T) * Q(K_i)).
        double sum = 0;
        for (var i = 0; i < strip.Count; i++)
        {
            var deltaK = StrikeInterval(strip, i);
            var k = (double)strip[i].Strike;
            // Example: deltaK = 5, K = 4000, Q = 2.0 and e^(R*T) = 1.0041 contribute 5 /
            // 16,000,000 * 1.0041 * 2.0, about 6.28e-7.
            sum += (double)deltaK / (k * k) * erT * strip[i].Q;
        }

        // This is the correction for F lying above K0; it is zero when F equals K0 exactly.
        var ratio = forward / (double)k0 - 1;
        var variance = (2.0 / tYears) * sum - (ratio * ratio) / tYears;

        // A negative or NaN variance fails this test as well, since comparisons with NaN are
        // false.
        if (!(variance > 0) || double.IsInfinity(variance))
        {
            return null;
        }

        return new VixTermResult(forward, k0, variance, strip.Count, strip[0].Strike, strip[^1].Strike);
    }

    /// <summary>The strike whose call mid sits closest to its put mid, among strikes where both exist.</summary>
    private static VixStrikeQuotes? ClosestMids(List<VixStrikeQuotes> strikes)
    {
        VixStrikeQuotes? best = null;
        // The strict comparison below keeps the lowest strike when two spreads tie, because
        // strikes arrive in ascending order.
        var bestSpread = double.MaxValue;

        foreach (var s in strikes)
        {
            var callMid = Mid(s.Call);
            var putMid = Mid(s.Put);
            if (callMid is null || putMid is null)
            {
                continue;
            }

            var spread = Math.Abs(callMid.Value - putMid.Value);
            if (spread < bestSpread)
            {
                bestSpread = spread;
                best = s;
            }
        }

        return best;
    }

    /// <summary>
    /// Walks one out-of-the-money wing outward from <c>K0</c>, recording every strike with a usable
    /// quote and stopping at the end of the chain or once two consecutive strikes lack one.
    /// </summary>
    private static void AddWing(
        List<(decimal Strike, double Q)> strip,
        List<VixStrikeQuotes> strikes,
        int k0Index,
        int step,
        Func<VixStrikeQuotes, Quote?> side)
    {
        var misses = 0;
        // The loop stops at either end of the chain, or as soon as two consecutive strikes lack a
        // usable quote; those two strikes are never added.
        for (var i = k0Index + step; i >= 0 && i < strikes.Count && misses < 2; i += step)
        {
            var mid = Mid(side(strikes[i]));
            if (mid is null)
            {
                misses++;
                continue;
            }

            strip.Add((strikes[i].Strike, mid.Value));
            // Resetting the count after each hit means only consecutive misses end the wing, so an
            // isolated gap is skipped.
            misses = 0;
        }
    }

    /// <summary>The (K_{i+1} - K_{i-1}) / 2 interval around entry <c>i</c> — one-sided at the two ends of the strip.</summary>
    private static decimal StrikeInterval(List<(decimal Strike, double Q)> selected, int i)
    {
        if (i == 0)
        {
            // The ends use the full one-sided gap rather than half of it, for example 4000 - 3995
            // = 5.
            return selected[1].Strike - selected[0].Strike;
        }

        if (i == selected.Count - 1)
        {
            return selected[i].Strike - selected[i - 1].Strike;
        }

        return (selected[i + 1].Strike - selected[i - 1].Strike) / 2m;
    }

    /// <summary>
    /// Computes VIX from a near and a next term bracketing 30 days.
    /// Returns <c>null</c> if the terms do not bracket 30 days or either term fails to evaluate.
    /// </summary>
    public static decimal? FromTerms(VixTerm near, VixTerm next)
    {
        var nt1 = near.MinutesToSettlement;
        var nt2 = next.MinutesToSettlement;

        const double n30 = TargetMinutes;

        // Equal maturities would make NT2 - NT1 zero in the weights, so the strict inequality
        // guards that division as well as the bracketing.
        if (!(nt1 < nt2 && nt1 <= n30 && n30 <= nt2))
        {
            return null;
        }

        var a = Term(near);
        var b = Term(next);
        if (a is null || b is null)
        {
            return null;
        }

        // NT in minutes: 525,600 per year, 43,200 target.
        var y1 = nt1 / MinutesPerYear;
        var y2 = nt2 / MinutesPerYear;

        // Near and next weights sum to one. Example: NT1 = 30,000 and NT2 = 50,000 give 0.34 and
        // 0.66, and the total is scaled by 525,600 / 43,200 = 365/30.
        var varianceAnnualized = (y1 * a.Variance * (nt2 - n30) / (nt2 - nt1)
            + y2 * b.Variance * (n30 - nt1) / (nt2 - nt1))
            * MinutesPerYear / n30;

        return Round(100.0 * Math.Sqrt(varianceAnnualized));
    }

    /// <summary>
    /// The single-expiry form — used when the index does not bridge two expiries.
    /// Returns <c>null</c> when NT is more than
    /// <see cref="SingleTermToleranceMinutes"/> from the 30-day marker or when the strip fails.
    /// </summary>
    public static decimal? FromSingleTerm(VixTerm term)
    {
        // Example: 44,000 minutes is 800 from the mark and accepted, while 45,000 is 1,800 away
        // and returns null.
        if (Math.Abs(term.MinutesToSettlement - TargetMinutes) > SingleTermToleranceMinutes)
        {
            return null;
        }

        var result = Term(term);
        if (result is null)
        {
            return null;
        }

        return Round(100.0 * Math.Sqrt(result.Variance));
    }

    /// <summary>
    /// A quote needs a positive bid, an ask and no blow-out flag; anything else counts as missing,
    /// including for the wing-miss rule.
    /// </summary>
    private static double? Mid(Quote? q) => q is { Bid: > 0m, Ask: { } ask, IsBlownOut: false } quote
        ? (double)(quote.Bid!.Value + ask) / 2.0
        : null;

    /// <summary>Rounds to four decimals; non-positive or non-finite values give <c>null</c>.</summary>
    private static decimal? Round(double vix)
        => vix > 0 && double.IsFinite(vix) ? (decimal)Math.Round(vix, 4) : null;
}
