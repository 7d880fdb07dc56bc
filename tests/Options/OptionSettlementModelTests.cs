/*
 * Tests the settlement model on short options: cash settlement at intrinsic value on the expiry
 * day, and early assignment of an American-style short whose bid does not exceed intrinsic.
 */
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Options;

namespace ElsaLor.Tests.Options;

public class OptionSettlementModelTests
{
    static readonly DateOnly Day = new(2024, 6, 7);
    static readonly DateTimeOffset Close = new(2024, 6, 7, 16, 0, 0, TimeSpan.FromHours(-4));

    /// <summary>
    /// Opens each leg with a fill three days before the close, valued at quantity times price with
    /// no commission, on a 100,000 starting balance.
    /// </summary>
    static Portfolio Holding(params (OptionContract Contract, int Quantity, decimal Price)[] legs)
    {
        var portfolio = new Portfolio(100_000m);
        foreach (var (contract, quantity, price) in legs)
            portfolio.ApplyFill(new Fill(Guid.NewGuid(), Close.AddDays(-3), [new LegFill(contract, quantity, price)], quantity * price, 0m));
        return portfolio;
    }

    /// <summary>
    /// Every quote carries size 1 and identical Greeks, so bid and ask are the only figures that
    /// differ between contracts.
    /// </summary>
    static OptionMarket Market(OptionUnderlying underlying, decimal spot, params (OptionContract Contract, decimal Bid, decimal Ask)[] quotes) =>
        new(new OptionChain(spot, quotes.Select(q => new OptionQuote(q.Contract, new Quote(q.Bid, q.Ask, 1, 1, null),
            new Greeks(0.5, null, 0, 0, 0, 0.2)))), underlying.Instrument);

    [Fact]
    public void An_expiring_short_call_settles_at_intrinsic_and_a_later_one_stays()
    {
        var expiring = new OptionContract(Root.SPXW, Day, 5000m, Right.Call);
        var later = new OptionContract(Root.SPXW, Day.AddDays(7), 5000m, Right.Call);
        var portfolio = Holding((expiring, -2, 10m), (later, -1, 40m));

        var fills = new OptionSettlementModel(OptionUnderlying.Spx)
            .SettleExpiring(portfolio, Market(OptionUnderlying.Spx, 5030m), Day, Close);

        var fill = Assert.Single(fills);
        Assert.Equal(FillOrigin.Settlement, fill.Origin);
        // Spot 5030 against strike 5000 gives intrinsic 30, and the fill buys back both short
        // contracts at that price.
        Assert.Equal(new LegFill(expiring, 2, 30m), Assert.Single(fill.Legs));
        portfolio.ApplyFill(fill);
        Assert.Equal(0, portfolio.NetQuantity(expiring));
        // Sold at 10 and bought back at 30 on 2 contracts with multiplier 100: (10 - 30) x 2 x 100
        // = -4,000.
        Assert.Equal(-4_000m, portfolio.RealizedPnl);
    }

    [Fact]
    public void An_american_short_whose_bid_is_at_or_below_intrinsic_is_assigned_at_the_close()
    {
        var put = new OptionContract(Root.SPY, Day.AddDays(14), 500m, Right.Put);
        var call = new OptionContract(Root.SPY, Day.AddDays(14), 470m, Right.Call);
        var portfolio = Holding((put, -1, 5m), (call, -1, 12m));
        // With spot 480 the 500 put is worth 20 and bids 19.90, so it qualifies; the 470 call is
        // worth 10 but bids 10.10, so it does not.
        var market = Market(OptionUnderlying.Spy, 480m, (put, 19.90m, 20.30m), (call, 10.10m, 10.40m));

        var assignment = Assert.Single(new OptionSettlementModel(OptionUnderlying.Spy).AssignEarly(portfolio, market, Day, Close));

        Assert.Equal(new LegFill(put, 1, 20m), Assert.Single(assignment.Fill.Legs));
        Assert.Equal(FillOrigin.Assignment, assignment.Fill.Origin);
        Assert.Equal((1, 100), (assignment.Notice.AssignedQuantity, assignment.Notice.DeliveredQuantity));
        // The same positions produce no assignment under the Spx model.
        Assert.Empty(new OptionSettlementModel(OptionUnderlying.Spx).AssignEarly(portfolio, market, Day, Close));
    }
}
