using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.MarketData;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Generic;

/// <summary>A chain quote tagged with its quantity on this leg.</summary>
public readonly record struct WeightedQuote(OptionQuote Quote, int Quantity);

/// <summary>A chosen leg contract tagged with its quantity.</summary>
public readonly record struct WeightedLeg(OptionContract Contract, int Quantity);

/// <summary>A resolved structure side: one short and zero or more longs, as quotes.</summary>
public readonly record struct QuotedSide(WeightedQuote Short, IReadOnlyList<WeightedQuote> Longs);

/// <summary>One side of an open trade (short and longs), weights kept.</summary>
public readonly record struct HeldSide(WeightedLeg Short, IReadOnlyList<WeightedLeg> Longs);

/// <summary>
/// Pure helpers for resolving, pricing and sizing configured strategy legs.
/// </summary>
public static class GenericSelection
{
    /// <summary>Nearest expiry whose DTE lies in [min, max], or null when none qualifies.</summary>
    public static DateOnly? NearestInBandExpiry(OptionChain chain, DateOnly today, int dteMin, int dteMax)
    {
        DateOnly? best = null;
        foreach (var expiry in chain.Quotes.Select(q => q.Expiry))
        {
            var dte = expiry.DayNumber - today.DayNumber;
            if (dte < dteMin || dte > dteMax) continue;
            // Each expiry appears once per quote, so repeats are harmless. DTE counts calendar
            // days; for example, Monday to Friday gives 4.
            if (best is null || expiry < best) best = expiry;
        }
        return best;
    }

    /// <summary>
    /// Resolves one leg to a quoted contract at the given expiry, or null when it can't be
    /// quoted. shortStrike is the resolved short strike, used by wing selection.
    /// </summary>
    public static OptionQuote? Resolve(OptionChain chain, decimal spot, DateOnly expiry,
        Right right, Select select, decimal? shortStrike)
    {
        switch (select)
        {
            case DeltaSelect d:
                return chain.ByDelta(right, d.Target, expiry);
            case DeltaRangeSelect dr:
                return InDeltaBand(chain, right, expiry, dr);
            case OffsetFromSpotSelect o:
            {
                // Points take precedence over Pct, and Pct is read only when Points is null. For
                // example, spot 5000 with Pct -0.02 targets 4900.
                var target = o.Points is { } pts ? spot + pts : spot * (1m + o.Pct!.Value);
                return chain.Nearest(target, right, expiry);
            }
            case StrikeSelect s:
                return chain.ByStrike(s.Value, right, expiry);
            case AtmSelect:
                return chain.Atm(right, expiry);
            case WingSelect w:
                // Wing legs depend on the short strike, so the short must be resolved before its
                // longs.
                if (shortStrike is not { } ss) return null;
                // Offsets are tried in configured order and the first listed strike wins. No
                // nearest-strike fallback is used.
                foreach (var pts in w.OffsetPoints)
                {
                    var q = chain.ByStrike(ss + pts, right, expiry); // exact listed strike only
                    if (q is not null) return q;
                }
                return null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Worst-case loss per unit for the whole structure: the debit when the credit is negative,
    /// <c>widest long-to-short width − credit</c> otherwise, null when a side has no long.
    /// <see cref="SizeContracts"/> multiplies this by <c>multiplier</c> to get one contract's risk.
    /// </summary>
    public static decimal? MaxLossPerUnit(IReadOnlyList<QuotedSide> sides, decimal credit)
    {
        // A negative credit is a debit, and the most that can be lost is the debit paid.
        if (credit < 0) return -credit;
        decimal maxWidth = 0;
        foreach (var side in sides)
        {
            // A side with no long has no capped loss, so no finite risk can be given.
            if (side.Longs.Count == 0) return null;
            // Only the widest side counts. For example, a short 4900 and long 4850 put with credit
            // 2.50 gives 50 − 2.50 = 47.50.
            var width = side.Longs.Max(l => Math.Abs(l.Quote.Strike - side.Short.Quote.Strike));
            if (width > maxWidth) maxWidth = width;
        }
        return maxWidth - credit;
    }

    /// <summary>
    /// Contracts for the trade once all legs resolved; null when it sizes below 1.
    /// <paramref name="multiplier"/> is 100 for equity options.
    /// </summary>
    public static int? SizeContracts(Sizing sizing, IReadOnlyList<QuotedSide> sides,
        decimal credit, decimal equity, decimal multiplier)
    {
        decimal contracts;
        switch (sizing)
        {
            case FixedQuantity f:
                contracts = f.Contracts;
                break;
            case PremiumAllocation a:
            {
                // The absolute value lets debit structures size too. For example, Amount 1000 with
                // credit 2.50 and multiplier 100 gives floor(1000/250) = 4.
                var perContract = Math.Abs(credit) * multiplier;
                if (perContract <= 0) return null;
                contracts = Math.Floor(a.Amount / perContract);
                break;
            }
            case PctOfNetLiq p:
            {
                var risk = MaxLossPerUnit(sides, credit);
                if (risk is not { } r || r <= 0) return null;
                if (equity <= 0) return null;
                // For example, equity 100000, Pct 0.02 and risk 47.50 give floor(2000/4750) = 0,
                // which returns null unless Min lifts it.
                contracts = Math.Floor(equity * p.Pct / (r * multiplier));
                break;
            }
            default:
                return null;
        }

        // Max is applied before Min, so Min wins when Min exceeds Max. Min can also raise a zero
        // result to a tradable size.
        if (sizing.Max.HasValue && contracts > sizing.Max.Value) contracts = sizing.Max.Value;
        if (sizing.Min.HasValue && contracts < sizing.Min.Value) contracts = sizing.Min.Value;
        // The earlier null returns skip the Min/Max clamp entirely.
        return contracts >= 1 ? (int)contracts : null;
    }

    private static OptionQuote? InDeltaBand(OptionChain chain, Right right, DateOnly expiry, DeltaRangeSelect dr)
    {
        // Sorting by strike first makes the later ordering break delta ties toward the lower
        // strike, because OrderBy is stable.
        var inBand = chain.Expiry(expiry)
            .Where(q => q.Right == right)
            .Where(q => Math.Abs(q.Delta) >= dr.Min && Math.Abs(q.Delta) <= dr.Max)
            .OrderBy(q => q.Strike)
            .ToList();
        if (inBand.Count == 0) return null;
        // Any value other than "highest" or "lowest", including null, picks the delta nearest the
        // band midpoint. For example, a band of 0.10–0.20 targets 0.15.
        return (dr.Pick ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "highest" => inBand.OrderByDescending(q => Math.Abs(q.Delta)).First(),
            "lowest" => inBand.OrderBy(q => Math.Abs(q.Delta)).First(),
            _ => inBand.OrderBy(q => Math.Abs(Math.Abs(q.Delta) - (dr.Min + dr.Max) / 2d)).First(),
        };
    }

    /// <summary>
    /// Natural entry credit: each short sells at bid, each long buys at ask, times its weight.
    /// Null when the short has no bid or any long has no positive ask.
    /// </summary>
    public static decimal? NaturalCredit(WeightedQuote shortQ, IReadOnlyList<WeightedQuote> longs)
    {
        if (shortQ.Quote.Bid is not { } sb) return null;
        decimal total = sb * shortQ.Quantity;
        foreach (var l in longs)
        {
            // A long with a zero ask counts as unquoted, and the whole credit becomes null.
            if (l.Quote.Ask is not { } la || la <= 0) return null;
            total -= la * l.Quantity;
        }
        return total;
    }

    /// <summary>Summed natural credit over several resolved sides (spreads); null if any side is unmarkable.</summary>
    public static decimal? NaturalCredit(IReadOnlyList<QuotedSide> sides)
    {
        decimal total = 0;
        foreach (var side in sides)
            if (NaturalCredit(side.Short, side.Longs) is not { } c) return null;
            else total += c;
        return total;
    }

    /// <summary>
    /// Mark to close now: each leg at its mid, shorts added and longs subtracted, times its
    /// weight. Null when any leg is missing, blown out, or has no mid.
    /// </summary>
    public static decimal? CloseMark(OptionChain chain, WeightedLeg shortC, IReadOnlyList<WeightedLeg> longs)
    {
        var s = chain.Get(shortC.Contract);
        // A blown-out quote makes the mark null instead of using its mid.
        if (s is null || s.Quote.IsBlownOut || s.Mid is not { } sm) return null;
        decimal total = sm * shortC.Quantity;
        foreach (var l in longs)
        {
            var c = chain.Get(l.Contract);
            if (c is null || c.Quote.IsBlownOut || c.Mid is not { } cm) return null;
            total -= cm * l.Quantity;
        }
        return total;
    }

    /// <summary>Summed close mark over held sides (spreads); null if any side is unmarkable.</summary>
    public static decimal? CloseMark(OptionChain chain, IReadOnlyList<HeldSide> sides)
    {
        decimal total = 0;
        foreach (var side in sides)
            if (CloseMark(chain, side.Short, side.Longs) is not { } c) return null;
            else total += c;
        return total;
    }

    /// <summary>
    /// Natural cost to close now: buy back each short at ask, sell each long at bid, times its
    /// weight. Null when any leg is missing, blown out, or lacks that side of the market.
    /// </summary>
    public static decimal? CloseDebit(OptionChain chain, WeightedLeg shortC, IReadOnlyList<WeightedLeg> longs)
    {
        var s = chain.Get(shortC.Contract);
        // Closing buys the short at ask and sells longs at bid, which is the reverse of entry.
        if (s is null || s.Quote.IsBlownOut || s.Ask is not { } sa) return null;
        decimal total = sa * shortC.Quantity;
        foreach (var l in longs)
        {
            var c = chain.Get(l.Contract);
            if (c is null || c.Quote.IsBlownOut || c.Bid is not { } cb) return null;
            total -= cb * l.Quantity;
        }
        return total;
    }

    /// <summary>Summed close debit over held sides (spreads); null if any side is unmarkable.</summary>
    public static decimal? CloseDebit(OptionChain chain, IReadOnlyList<HeldSide> sides)
    {
        decimal total = 0;
        foreach (var side in sides)
            if (CloseDebit(chain, side.Short, side.Longs) is not { } c) return null;
            else total += c;
        return total;
    }

    /// <summary>
    /// Whether the close mark has fallen from the entry mark by at least
    /// <paramref name="fraction"/> of the per-contract credit.
    /// </summary>
    public static bool ProfitTargetHit(decimal closeMark, decimal entryMark, decimal creditPerContract, decimal fraction)
        => closeMark <= entryMark - fraction * creditPerContract;

    /// <summary>
    /// The per-contract mark at which a stop fires: <c>entryMark + multiple × credit</c>.
    /// </summary>
    public static decimal StopTriggerMark(decimal entryMark, decimal creditPerContract, decimal stopLossMultiple)
        => entryMark + stopLossMultiple * creditPerContract;
}
