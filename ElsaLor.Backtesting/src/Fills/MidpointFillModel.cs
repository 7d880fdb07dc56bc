using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Fills;

/// <summary>
/// Fills every leg at its mid when the net is at or inside the limit. <b>The most optimistic fill there is</b> —
/// it pays none of the bid/ask half-spread, which over four option legs is a meaningful share of credit.
/// </summary>
public sealed class MidpointFillModel : IFillModel
{
    public FillQuote? TryFill(Order order, IMarketPrices prices)
    {
        var legs = new List<LegFill>(order.Legs.Count);
        var net = 0m;

        foreach (var leg in order.Legs)
        {
            // No quote, or a quote with no mid, on any leg means no fill at all.
            if (prices.GetQuote(leg.Instrument) is not { Mid: { } mid })
                return null;

            // Buying 2 at a 1.00 mid and selling 1 at a 3.00 mid nets -1.00, a 1.00 credit, which
            // a -0.80 limit accepts.
            net += (leg.Side == Side.Buy ? mid : -mid) * leg.Quantity;
            legs.Add(new LegFill(leg.Instrument, leg.SignedQuantity, mid, mid));
        }

        // <= : the fill is at or inside the limit. A buy at $1.05 gets the $1.01 mid.
        return net <= order.NetLimit ? new FillQuote(legs, net) : null;
    }
}
