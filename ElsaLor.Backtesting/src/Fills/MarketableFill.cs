using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Fills;

/// <summary>
/// Prices a quote by paying the spread: taking legs at the ask, selling them at the bid. A leg with
/// no usable quote means there is no fill.
/// </summary>
internal static class MarketableFill
{
    /// <summary>The fill at the best displayed prices, or <c>null</c> when no usable quote exists.</summary>
    public static FillQuote? TryCross(Order order, IMarketPrices prices)
    {
        var legs = new List<LegFill>(order.Legs.Count);
        var net = 0m;

        foreach (var leg in order.Legs)
        {
            // One leg without a quote voids the whole order; no partial fill is built.
            if (prices.GetQuote(leg.Instrument) is not { } quote)
                return null;

            var price = leg.Side == Side.Buy ? quote.Ask : quote.Bid;
            if (price is not decimal p)
                return null;
            // A buy needs a positive ask; a sell may fill at a zero bid.
            if (leg.Side == Side.Buy && p <= 0)
                return null;

            // Net is the debit: buys add, sells subtract. Buying 1 at a 2.10 ask and selling 1 at
            // a 1.50 bid nets 0.60.
            net += (leg.Side == Side.Buy ? p : -p) * leg.Quantity;
            legs.Add(new LegFill(leg.Instrument, leg.SignedQuantity, p, quote.Mid));
        }

        return new FillQuote(legs, net);
    }
}
