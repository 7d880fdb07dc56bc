using System.Linq;

namespace ElsaLor.Options.Volatility;

/// <summary>
/// Interpolates at-the-money implied volatility at a target DTE by averaging
/// call and put IVs at the ATM strike and interpolating across two adjacent
/// expirations to the target DTE.
/// </summary>
public static class AtmIvCalculator
{
    /// <summary>
    /// Returns the ATM IV interpolated to <paramref name="targetDte"/> days,
    /// or <c>null</c> if no positive IV sample exists at the ATM strike.
    ///
    /// Per-expiry ATM IV is the average of the call IV and put IV at the strike
    /// closest to spot. Across expiries we take the two adjacent expirations
    /// bracketing DTE_target and linearly interpolate. If no expiry lies on one
    /// side of the target, we return <c>null</c> (no extrapolation).
    /// </summary>
    public static decimal? FromQuotes(
        IReadOnlyList<(decimal Strike, Right Right, DateOnly Expiry, double Iv)> quotes,
        decimal spot,
        DateOnly asOf,
        int targetDte = 30)
    {
        // A null list throws, but a non-positive spot returns null because no strike can bracket
        // it.
        ArgumentNullException.ThrowIfNull(quotes);
        if (spot <= decimal.Zero) return null;

        // Zero or negative IVs count as missing quotes, so they never enter an average or
        // interpolation.
        var withIv = quotes.Where(q => q.Iv > 0).ToList();
        if (withIv.Count == 0) return null;

        // Expiries whose strikes do not bracket spot are dropped here, so a later bracket may span
        // a wider gap than the listed expiries.
        var byExpiry = withIv.GroupBy(q => q.Expiry)
            .Select(g => (Dte: g.Key.DayNumber - asOf.DayNumber, AtmIv: AtSpot(g.ToList(), spot)))
            .Where(e => e.AtmIv is not null)
            .OrderBy(e => e.Dte)
            .Select(e => (e.Dte, AtmIv: e.AtmIv!.Value))
            .ToList();

        if (byExpiry.Count == 0) return null;

        // Exact expiry-DTE match — no interpolation needed.
        var exactMatch = byExpiry.Where(e => e.Dte == targetDte).ToList();
        // Expiries are distinct after grouping, so at most one entry matches.
        if (exactMatch.Count > 0) return exactMatch[0].AtmIv;

        // Bracket DTE_target between adjacent expirations and linearly interpolate.
        var bracketingLower = byExpiry.Where(e => e.Dte < targetDte).ToList();
        var bracketingUpper = byExpiry.Where(e => e.Dte > targetDte).ToList();
        // No extrapolation: a target before the nearest expiry or past the farthest yields null.
        if (bracketingLower.Count == 0 || bracketingUpper.Count == 0)
            return null;

        var lower = bracketingLower[^1];
        var upper = bracketingUpper[0];
        var spanDte = upper.Dte - lower.Dte;
        // Example: expiries at 20 and 40 DTE with IVs 0.18 and 0.22, target 30, gives t = 0.5 and
        // 0.20.
        var t = (decimal)(targetDte - lower.Dte) / spanDte;
        return lower.AtmIv + ((upper.AtmIv - lower.AtmIv) * t);
    }

    /// <summary>
    /// ATM IV for a single expiry: linear-interpolates call-and-put IV at the two
    /// strikes bracketing spot. If spot equals a strike exactly, both call and put
    /// at that strike are candidates and put-call parity is roughly preserved, so
    /// the average is a reasonable consensus. If spot lies between strikes, we
    /// interpolate linearly between the two bracketing strikes' IVs.
    ///
    /// Stale Berkeley snapshots can have wildly skewed IVs at the far-OTM strikes,
    /// but the ATM strike's call/put IVs are typically much closer to being equal
    /// (modulo dividends and early-exercise premium).
    /// </summary>
    private static decimal? AtSpot(
        List<(decimal Strike, Right Right, DateOnly Expiry, double Iv)> quotes,
        decimal spot)
    {
        // Strike → average IV across whichever rights are available at that strike
        var ivByStrike = quotes.GroupBy(q => q.Strike)
            .Select(g => (Strike: g.Key, Iv: RepresentativeIv(g.ToList(), g.Key, spot)))
            .OrderBy(s => s.Strike)
            .ToList();

        // Bracket spot: largest strike ≤ spot and smallest strike ≥ spot
        var exactMatch = ivByStrike.Where(s => s.Strike == spot).ToList();
        // Spot on a strike averages every quote there, calls and puts alike.
        if (exactMatch.Count > 0) return exactMatch[0].Iv;

        var lower = ivByStrike.Where(s => s.Strike < spot).ToList();
        var upper = ivByStrike.Where(s => s.Strike > spot).ToList();
        // Spot below the lowest strike or above the highest gives no ATM value for this expiry.
        if (lower.Count == 0 || upper.Count == 0) return null;

        var loStrike = lower[^1];
        var hiStrike = upper[0];
        var spanStrikes = hiStrike.Strike - loStrike.Strike;
        // Example: strikes 100 and 105 with IVs 0.20 and 0.25, spot 102, gives t = 0.4 and 0.22.
        var t = (spot - loStrike.Strike) / spanStrikes;
        return loStrike.Iv + ((hiStrike.Iv - loStrike.Iv) * t);
    }

    /// <summary>
    /// Representative IV at a single strike. If spot is exactly at the strike,
    /// averaging call+put IV is correct via put-call parity (modulo dividends).
    /// Otherwise (spot between strikes), use the OTM side — calls above ATM, puts
    /// below ATM — since those are the standard, liquid strikes. Mixing put IV at
    /// K > spot with call IV at K < spot would be non-sensical (deep ITM put IV
    /// ≫ deep OTM put IV on stale Berkeley data).
    ///
    /// If the preferred right isn't available at this strike, fall back to the
    /// average of the other right's IVs (which will typically be close to ATM IV).
    /// </summary>
    private static decimal RepresentativeIv(
        List<(decimal Strike, Right Right, DateOnly Expiry, double Iv)> quotesAtStrike,
        decimal strike,
        decimal spot)
    {
        // The group is never empty, so Average cannot throw here.
        if (strike == spot) return quotesAtStrike.Average(q => (decimal)q.Iv);

        // Below spot the put is preferred, above it the call.
        var preferredRight = strike < spot ? Right.Put : Right.Call;
        var preferred = quotesAtStrike.Where(q => q.Right == preferredRight).ToList();
        // With duplicate preferred quotes, only the first counts; the fallback averages all the
        // other quotes.
        return preferred.Count > 0
            ? (decimal)preferred[0].Iv
            : quotesAtStrike.Where(q => q.Right != preferredRight).Average(q => (decimal)q.Iv);
    }

    /// <summary>
    /// Pulls from the chain at the given root, builds (Strike, Right, Expiry, IV)
    /// tuples, and delegates to <see cref="FromQuotes"/>.
    /// </summary>
    public static decimal? FromChain(OptionChain chain, Root root, decimal spot, DateOnly asOf, int targetDte = 30)
    {
        ArgumentNullException.ThrowIfNull(chain);
        var quotes = chain.Quotes
            .Where(q => q.Contract.Root == root)
            .Select(q => (q.Strike, q.Right, q.Expiry, q.Iv))
            .ToList();
        return FromQuotes(quotes, spot, asOf, targetDte);
    }
}
