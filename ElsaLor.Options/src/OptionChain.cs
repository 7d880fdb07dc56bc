using System.Globalization;
using ElsaLor.Core.Instruments;

namespace ElsaLor.Options;

/// <summary>
/// A snapshot of one underlying's option chain at a single simulated timestamp:
/// the quotes that exist right now. Liquidity is a construction concern — build
/// the chain with only listed/tradeable contracts and every lookup honours that.
/// </summary>
public sealed class OptionChain
{
    private readonly List<OptionQuote> _ordered;
    private readonly Dictionary<OptionContract, OptionQuote> _byContract;
    private readonly List<DateOnly> _expiries;
    private readonly DeltaBandAudit? _audit;     // optional: logs delta-target misses
    private readonly HeldExpiryAudit? _heldAudit; // optional: logs held-expiry exactness misses
    private readonly TrimmedBandAudit? _trimAudit; // optional: logs band-trim strips

    public OptionChain(
        decimal underlying,
        IEnumerable<OptionQuote> quotes,
        DeltaBandAudit? audit = null,
        HeldExpiryAudit? heldAudit = null,
        TrimmedBandAudit? trimAudit = null)
    {
        Underlying = underlying;
        _audit = audit;
        _heldAudit = heldAudit;
        _trimAudit = trimAudit;
        // Everything downstream relies on this expiry, strike, right order: the expiry loops stop
        // early, and with no expiry given, FirstOrDefault and the stable OrderBy calls return the
        // earliest expiry among equal strikes.
        _ordered = quotes.OrderBy(q => q.Expiry).ThenBy(q => q.Strike)
            .ThenBy(q => q.Right).ToList();
        // ToDictionary throws if the same contract appears twice, so a chain with duplicate quotes
        // fails here rather than at lookup. Record equality includes Multiplier.
        _byContract = _ordered.ToDictionary(q => q.Contract);
        // Distinct keeps first-seen order, so this list stays ascending and holds each expiry
        // once.
        _expiries = _ordered.Select(q => q.Expiry).Distinct().ToList();
    }

    /// <summary>The underlying's price these quotes are consistent with.</summary>
    public decimal Underlying { get; }

    public IReadOnlyList<OptionQuote> Quotes => _ordered;

    /// <summary>Expiries present in the chain, ascending.</summary>
    public IReadOnlyList<DateOnly> Expiries => _expiries;

    /// <summary>An exact contract, or <c>null</c> if it's not in the chain.</summary>
    public OptionQuote? Get(OptionContract contract) =>
        _byContract.TryGetValue(contract, out var quote) ? quote : null;

    /// <summary>All contracts expiring on <paramref name="date"/>, any strike/right.</summary>
    public IReadOnlyList<OptionQuote> Expiry(DateOnly date) =>
        _ordered.Where(q => q.Expiry == date).ToList();

    /// <summary>The nearest (front-month) expiry in the chain — the default choice.</summary>
    public DateOnly NearestExpiry()
    {
        if (_ordered.Count == 0)
            throw new InvalidOperationException("Chain is empty; no expiry available.");
        return _ordered.Min(q => q.Expiry);
    }

    /// <summary>
    /// The nearest listed expiry whose days-to-expiry falls inside
    /// <c>[minDte, maxDte] inclusive</c>, or <c>null</c> if none is listed (e.g.
    /// the chain only carries far-dated series, or it's empty). One forward pass
    /// in ascending expiry order (the chain's own order).
    /// <paramref name="today"/> is caller-owned (the simulated clock).
    /// <paramref name="minDte"/> must not exceed <paramref name="maxDte"/> — a
    /// programming error, so it throws rather than quietly returning "nothing
    /// available".
    /// </summary>
    public DateOnly? NearestExpiryWithinDte(DateOnly today, int minDte, int maxDte)
    {
        if (minDte > maxDte)
            throw new ArgumentOutOfRangeException(nameof(minDte), minDte,
                $"minDte ({minDte}) must not exceed maxDte ({maxDte}).");
        foreach (var expiry in _expiries) // ascending, de-duplicated at construction
        {
            // A negative value means the expiry is already past. Example: today a Monday, expiry
            // that Friday gives 4. A minDte of 0 or more skips expired series.
            var dte = expiry.DayNumber - today.DayNumber;
            if (dte >= minDte && dte <= maxDte)
                return expiry;
        }
        return null;
    }

    /// <summary>
    /// Among listed expiries whose days-to-expiry falls inside
    /// <c>[minDte, maxDte] inclusive</c>, the one whose DTE is closest to
    /// <paramref name="targetDte"/> (ties break to the later, i.e. larger, DTE),
    /// or <c>null</c> if none is listed (e.g. the chain only carries far-dated
    /// series, or it's empty). <paramref name="today"/> is caller-owned (the
    /// simulated clock). Same <c>minDte ≤ maxDte</c> programming-error guard as
    /// <see cref="NearestExpiryWithinDte"/>.
    /// </summary>
    public DateOnly? ClosestExpiryToDte(DateOnly today, int targetDte, int minDte, int maxDte)
    {
        if (minDte > maxDte)
            throw new ArgumentOutOfRangeException(nameof(minDte), minDte,
                $"minDte ({minDte}) must not exceed maxDte ({maxDte}).");
        DateOnly? best = null;
        var bestDiff = int.MaxValue;
        foreach (var expiry in _expiries) // ascending; "<=" keeps the later DTE on a tie
        {
            var dte = expiry.DayNumber - today.DayNumber;
            if (dte < minDte || dte > maxDte) continue;
            var diff = Math.Abs(dte - targetDte);
            // On a tie the later expiry replaces the earlier one. Example: target 30 with 28 and
            // 32 listed gives a diff of 2 for both, and 32 wins.
            if (diff <= bestDiff)
            {
                best = expiry;
                bestDiff = diff;
            }
        }
        return best;
    }

    /// <summary>
    /// The last (greatest) listed expiry falling in the calendar week containing
    /// <paramref name="day"/> — Monday-anchored, Monday through Sunday — or
    /// <c>null</c> if the week holds none listed. Expiries of that week that lie
    /// before <paramref name="day"/> count as well. <paramref name="day"/> is the
    /// caller's own clock; the Monday anchor is plain calendar arithmetic on it.
    /// </summary>
    public DateOnly? LastExpiryInWeek(DateOnly day)
    {
        // DayOfWeek puts Sunday at 0, so +6 mod 7 counts days since Monday. Wednesday (3) goes
        // back 2 days, and Sunday (0) goes back 6, to the Monday before it.
        var monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        var sunday = monday.AddDays(6);
        DateOnly? last = null;
        foreach (var expiry in _expiries) // ascending
        {
            if (expiry < monday) continue;
            // Valid only because expiries ascend: nothing after this can fall in the week.
            if (expiry > sunday) break;
            last = expiry; // ascending, so this ends at the week's greatest listed expiry
        }
        return last;
    }

    /// <summary>
    /// An exact strike at the given right, at <paramref name="expiry"/> if
    /// supplied, else any expiry. Null if not listed (honours
    /// liquidity: an absent strike just won't resolve).
    /// </summary>
    public OptionQuote? ByStrike(decimal strike, Right right, DateOnly? expiry = null)
    {
        var found = Filter(right, expiry).FirstOrDefault(q => q.Strike == strike);
        // This fires only on a miss, and only when an expiry was given and the held audit marks it
        // held-only.
        if (found == null && HeldOnly(right, expiry) is { } held)
            _heldAudit?.Record($"ByStrike({Strike(strike)}, {right})", held, found);
        // The ?? false yields true only when _trimAudit is attached, so the ! below cannot see
        // null.
        if (found == null && (_trimAudit?.IsTrimmed(strike, right, expiry) ?? false))
            _trimAudit!.Record($"ByStrike({Strike(strike)}, {right})", expiry, found);
        return found;
    }

    /// <summary>
    /// The listed strike closest to underlying at the given right, at
    /// <paramref name="expiry"/> if supplied, else any expiry;
    /// ties break to the lower strike so results are deterministic. Null if nothing listed at that right.
    /// </summary>
    public OptionQuote? Atm(Right right, DateOnly? expiry = null)
    {
        // Equal distance breaks to the lower strike. Example: underlying 100 with 95 and 105
        // listed returns 95.
        var found = Filter(right, expiry)
            .OrderBy(q => Math.Abs(q.Strike - Underlying)).ThenBy(q => q.Strike).FirstOrDefault();
        // Unlike ByStrike and Nearest, this records whenever the expiry is held-only, even when a
        // strike was found.
        if (HeldOnly(right, expiry) is { } held)
            _heldAudit?.Record($"Atm({right})", held, found);
        return found;
    }

    /// <summary>
    /// Listed strike closest to a target strike at the given right, at
    /// <paramref name="expiry"/> if supplied, else any expiry;
    /// ties break to the lower strike. Null if nothing listed at that right.
    /// </summary>
    public OptionQuote? Nearest(decimal strike, Right right, DateOnly? expiry = null)
    {
        var found = Filter(right, expiry)
            .OrderBy(q => Math.Abs(q.Strike - strike)).ThenBy(q => q.Strike).FirstOrDefault();
        // An exact strike match is not a miss, so neither audit records it.
        if ((found is null || found.Strike != strike) && HeldOnly(right, expiry) is { } held)
            _heldAudit?.Record($"Nearest({Strike(strike)}, {right})", held, found);
        if ((found is null || found.Strike != strike)
            && (_trimAudit?.IsTrimmed(strike, right, expiry) ?? false))
            _trimAudit!.Record($"Nearest({Strike(strike)}, {right})", expiry, found);
        return found;
    }

    /// <summary>
    /// Null unless a held audit is attached and an explicit expiry is held-only. Any-expiry
    /// searches therefore never reach the held audit.
    /// </summary>
    private DateOnly? HeldOnly(Right right, DateOnly? expiry) =>
        _heldAudit is { } a && expiry is { } exp && a.IsHeldOnly(exp, right) ? exp : null;

    /// <summary>
    /// Invariant culture keeps audit text independent of thread culture. "0.##" drops trailing
    /// zeros: 722.50 becomes "722.5".
    /// </summary>
    private static string Strike(decimal strike) => strike.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Delta(double delta) => delta.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// The strike whose delta is closest to <paramref name="target"/> — the
    /// delta-targeted search — at the given right, at <paramref name="expiry"/>
    /// if supplied, else any expiry; ties break to the lower strike.
    /// </summary>
    /// <remarks>
    /// <paramref name="report"/> (default <c>true</c>) controls whether this
    /// call logs to the attached audits: <c>false</c> suppresses the record
    /// while leaving the returned nearest-available strike unchanged.
    /// </remarks>
    public OptionQuote? ByDelta(Right right, double target, DateOnly? expiry = null, bool report = true)
    {
        var found = Filter(right, expiry)
            .OrderBy(q => Math.Abs(q.Delta - target)).ThenBy(q => q.Strike).FirstOrDefault();
        // A target inside the listed delta range counts as reached, whatever the gap. Only a
        // target outside the range is recorded, and never when nothing was found.
        if (report && (_audit is not null || _trimAudit is not null)
            && found is not null && !WithinDeltaReach(right, expiry, target))
        {
            // Tells the trim audit on which side of the found strike the target lay.
            bool targetIsAbove = target > found.Delta;
            // A strip by band trimming takes precedence, so the delta audit records only misses
            // that trimming does not explain.
            if (_trimAudit?.IsTrimmedPast(found.Strike, right, found.Expiry, targetIsAbove) ?? false)
                _trimAudit!.Record($"ByDelta({Delta(target)}, {right})", found.Expiry, found);
            else
                _audit?.Record(right, found.Expiry, target, found);
        }
        return found;
    }

    /// <summary>
    /// True iff <paramref name="target"/> falls within the min/max delta range
    /// of the right and expiry set being searched.
    /// </summary>
    private bool WithinDeltaReach(Right right, DateOnly? expiry, double target)
    {
        // With no quotes the infinities make the range empty and the result false. ByDelta calls
        // this only after a non-null result, though.
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (var d in Filter(right, expiry).Select(q => q.Delta))
        {
            if (d < min) min = d;
            if (d > max) max = d;
        }
        return target >= min && target <= max;
    }

    private IEnumerable<OptionQuote> Filter(Right right, DateOnly? expiry) =>
        _ordered.Where(q => q.Right == right && (expiry == null || q.Expiry == expiry.Value));
}
