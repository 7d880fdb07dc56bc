using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// The probe orders the diagnostic phases submit, built from the live chain. Resting probes are
/// priced away from the market so they work without filling; the fill phase's verticals are
/// priced at their natural, so they are marketable.
/// </summary>
public static class DiagnosticOrders
{
    private const string NoRestingQuote = "no two-sided put bidding two ticks or more to rest below";
    private const string NoPutPair = "no two neighbouring two-sided puts to build a vertical from";

    /// <summary>A quote with a positive bid and an ask at or above it.</summary>
    public static bool IsTwoSided(OptionQuote quote) =>
        quote.Bid is > 0m && quote.Ask is { } ask && ask >= quote.Bid;

    /// <summary>
    /// The nearest expiry, on the root quoting the most strikes there; null for an empty chain.
    /// </summary>
    public static ChainFocus? Focus(OptionChain chain)
    {
        if (chain.Quotes.Count == 0)
            return null;
        var expiry = chain.NearestExpiry();
        var root = chain.Expiry(expiry).GroupBy(q => q.Contract.Root).MaxBy(g => g.Count())!.Key;
        return new ChainFocus(expiry, root);
    }

    /// <summary>The focused root and expiry's quotes of one right, strikes ascending.</summary>
    public static IEnumerable<OptionQuote> Strip(OptionChain chain, ChainFocus focus, Right right) =>
        chain.Expiry(focus.Expiry)
            .Where(q => q.Contract.Root == focus.Root && q.Right == right)
            .OrderBy(q => q.Strike);

    /// <summary>
    /// The cheapest focused put whose bid leaves room for a price of at least one tick below it.
    /// </summary>
    public static OptionQuote? PickRestingQuote(OptionChain chain, decimal minTick) =>
        Focus(chain) is { } focus
            ? Strip(chain, focus, Right.Put).Where(q => IsTwoSided(q) && q.Bid >= 2m * minTick).MinBy(q => q.Ask)
            : null;

    /// <summary>One put bought at half its bid, repriced a tick higher: still below the bid.</summary>
    public static ProbeOrder BuildResting(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, price) => (b.Buy(q.Contract).ForDebit(price).Day(),
            $"buy 1 {q.Contract.Symbol} at {price:0.00} (bid {q.Bid:0.00})", price + p.MinTick));

    /// <summary>A put debit vertical bid at half its natural debit.</summary>
    public static ProbeOrder BuildCombo(IOptionContext ctx, BrokerDiagnosticsParams p)
    {
        if (AwayVertical(ctx.Chain, Right.Put, p.MinTick) is not (var high, var low, var natural))
            return Skip(NoPutPair);
        var price = HalfBelow(natural, p.MinTick);
        var order = new SpreadBuilder().Buy(high.Contract).Sell(low.Contract).ForDebit(price).Day();
        return new ProbeOrder(order, $"buy {Vertical(high, low)} at {price:0.00} (natural {natural:0.00})", 0m, null);
    }

    /// <summary>The resting put, good till cancelled.</summary>
    public static ProbeOrder BuildGtc(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, price) => (b.Buy(q.Contract).ForDebit(price).Gtc(),
            $"GTC buy 1 {q.Contract.Symbol} at {price:0.00}", 0m));

    /// <summary>A buy stop triggered far above the ask.</summary>
    public static ProbeOrder BuildStop(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, _) =>
        {
            var trigger = FarAbove(q.Ask!.Value, p.MinTick);
            return (b.Buy(q.Contract).StopAt(trigger).Day(), $"buy stop 1 {q.Contract.Symbol} trigger {trigger:0.00}", 0m);
        });

    /// <summary>A buy stop-limit triggered far above the ask, limited at its trigger.</summary>
    public static ProbeOrder BuildStopLimit(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, _) =>
        {
            var trigger = FarAbove(q.Ask!.Value, p.MinTick);
            return (b.Buy(q.Contract).StopAt(trigger).ForDebit(trigger).Day(),
                $"buy stop-limit 1 {q.Contract.Symbol} trigger and limit {trigger:0.00}", 0m);
        });

    /// <summary>One put offered to open far above its ask.</summary>
    public static ProbeOrder BuildSellToOpen(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, _) =>
        {
            var price = FarAbove(q.Ask!.Value, p.MinTick);
            return (b.Sell(q.Contract).ForCredit(price).Day(), $"sell to open 1 {q.Contract.Symbol} at {price:0.00}", 0m);
        });

    /// <summary>Two of the resting put at once.</summary>
    public static ProbeOrder BuildQuantity(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, price) => (b.Buy(q.Contract, 2).ForDebit(price).Day(),
            $"buy 2 {q.Contract.Symbol} at {price:0.00}", 0m));

    /// <summary>Two higher-strike puts bought against one lower sold, bid at half the natural debit.</summary>
    public static ProbeOrder BuildRatio(IOptionContext ctx, BrokerDiagnosticsParams p)
    {
        if (AwayVertical(ctx.Chain, Right.Put, p.MinTick) is not (var high, var low, _))
            return Skip(NoPutPair);
        var price = HalfBelow(2m * high.Ask!.Value - low.Bid!.Value, p.MinTick);
        var order = new SpreadBuilder().Buy(high.Contract, 2).Sell(low.Contract).ForDebit(price).Day();
        return new ProbeOrder(order, $"buy 2x1 ratio {Vertical(high, low)} at {price:0.00}", 0m, null);
    }

    /// <summary>A long iron condor, a put and a call debit vertical in one order, bid at half its natural.</summary>
    public static ProbeOrder BuildFourLeg(IOptionContext ctx, BrokerDiagnosticsParams p)
    {
        if (AwayVertical(ctx.Chain, Right.Put, p.MinTick) is not (var putHigh, var putLow, var putDebit)
            || AwayVertical(ctx.Chain, Right.Call, p.MinTick) is not (var callLow, var callHigh, var callDebit))
            return Skip("no neighbouring two-sided puts and calls to build four legs from");
        var price = HalfBelow(putDebit + callDebit, p.MinTick);
        var order = new SpreadBuilder()
            .Buy(putHigh.Contract).Sell(putLow.Contract)
            .Buy(callLow.Contract).Sell(callHigh.Contract)
            .ForDebit(price).Day();
        return new ProbeOrder(order,
            $"buy {Vertical(putHigh, putLow)} + {Vertical(callLow, callHigh)} at {price:0.00}", 0m, null);
    }

    /// <summary>The resting put at a price half a tick off the tick grid.</summary>
    public static ProbeOrder BuildTickRound(IOptionContext ctx, BrokerDiagnosticsParams p) =>
        Single(ctx, p, (b, q, price) =>
        {
            var offGrid = price + p.MinTick / 2m;
            return (b.Buy(q.Contract).ForDebit(offGrid).Day(),
                $"buy 1 {q.Contract.Symbol} at {offGrid:0.000} (off the {p.MinTick:0.00} grid)", 0m);
        });

    /// <summary>
    /// The put vertical with the smallest positive natural debit, bought at it: the higher strike
    /// bought, the lower sold.
    /// </summary>
    public static (Order? Order, OptionContract? High, OptionContract? Low, string? Reason) BuildMarketableDebitVertical(
        IOptionContext ctx) =>
        MarketableVertical(ctx, n => n.High.Ask!.Value - n.Low.Bid!.Value, " at a debit",
            (high, low, debit) => new SpreadBuilder().Buy(high).Sell(low).ForDebit(debit));

    /// <summary>
    /// The put vertical with the smallest positive natural credit, sold at it: the higher strike
    /// sold, the lower bought.
    /// </summary>
    public static (Order? Order, OptionContract? High, OptionContract? Low, string? Reason) BuildMarketableCreditVertical(
        IOptionContext ctx) =>
        MarketableVertical(ctx, n => n.High.Bid!.Value - n.Low.Ask!.Value, " for a credit",
            (high, low, credit) => new SpreadBuilder().Sell(high).Buy(low).ForCredit(credit));

    /// <summary>
    /// The neighbouring put pair whose <paramref name="natural"/> net is the smallest positive one,
    /// as the day order <paramref name="spread"/> prices at that net.
    /// </summary>
    private static (Order? Order, OptionContract? High, OptionContract? Low, string? Reason) MarketableVertical(
        IOptionContext ctx, Func<(OptionQuote Low, OptionQuote High), decimal> natural, string missing,
        Func<OptionContract, OptionContract, decimal, SpreadBuilder> spread)
    {
        var best = Neighbours(ctx.Chain, Right.Put)
            .Select(n => (n.High, n.Low, Net: natural(n)))
            .Where(v => v.Net > 0m)
            .OrderBy(v => v.Net)
            .FirstOrDefault();
        if (best.High is null)
            return (null, null, null, NoPutPair + missing);
        return (spread(best.High.Contract, best.Low.Contract, best.Net).Day(), best.High.Contract, best.Low.Contract, null);
    }

    /// <summary>
    /// A one-contract probe on the resting put; <paramref name="build"/> gets a fresh builder, the
    /// quote and a price of half the bid on the tick grid.
    /// </summary>
    private static ProbeOrder Single(IOptionContext ctx, BrokerDiagnosticsParams p,
        Func<SpreadBuilder, OptionQuote, decimal, (Order Order, string Description, decimal RepriceTo)> build)
    {
        if (PickRestingQuote(ctx.Chain, p.MinTick) is not { } quote)
            return Skip(NoRestingQuote);
        var (order, description, repriceTo) = build(new SpreadBuilder(), quote, HalfBelow(quote.Bid!.Value, p.MinTick));
        return new ProbeOrder(order, description, repriceTo, null);
    }

    private static ProbeOrder Skip(string reason) => new(null, "", 0m, reason);

    /// <summary>
    /// Neighbouring two-sided strikes of the focused strip; a debit vertical buys the put at the
    /// higher strike and the call at the lower.
    /// </summary>
    private static IEnumerable<(OptionQuote Low, OptionQuote High)> Neighbours(OptionChain chain, Right right)
    {
        if (Focus(chain) is not { } focus)
            return [];
        var strip = Strip(chain, focus, right).Where(IsTwoSided).ToList();
        return strip.Zip(strip.Skip(1));
    }

    /// <summary>
    /// The first debit vertical of a right whose natural debit is two ticks or more, so half of it
    /// rests below the market: (bought, sold, natural debit).
    /// </summary>
    private static (OptionQuote Bought, OptionQuote Sold, decimal Natural)? AwayVertical(OptionChain chain, Right right,
        decimal tick)
    {
        foreach (var (low, high) in Neighbours(chain, right))
        {
            var (bought, sold) = right == Right.Put ? (high, low) : (low, high);
            var natural = bought.Ask!.Value - sold.Bid!.Value;
            if (natural >= 2m * tick)
                return (bought, sold, natural);
        }
        return null;
    }

    /// <summary>Half the price, down to the tick grid, and never below one tick.</summary>
    private static decimal HalfBelow(decimal price, decimal tick) =>
        Math.Max(tick, Math.Floor(price / 2m / tick) * tick);

    /// <summary>Twice the price and a tick more, up to the tick grid.</summary>
    private static decimal FarAbove(decimal price, decimal tick) =>
        Math.Ceiling(2m * price / tick) * tick + tick;

    private static string Vertical(OptionQuote bought, OptionQuote sold) =>
        $"{bought.Strike:0.##}/{sold.Strike:0.##}{(bought.Right == Right.Put ? "P" : "C")} {bought.Expiry:yyyy-MM-dd}";
}
