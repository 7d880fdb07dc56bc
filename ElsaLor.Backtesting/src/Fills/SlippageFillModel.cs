using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Fills;

/// <summary>Prices at the mid, worsened by a fixed amount per leg.</summary>
public sealed class SlippageFillModel : IFillModel
{
    readonly decimal _slippage;

    public SlippageFillModel(decimal slippagePerContract)
    {
        // Zero is accepted and leaves buys at the plain mid.
        if (slippagePerContract < 0)
            throw new ArgumentOutOfRangeException(nameof(slippagePerContract),
                slippagePerContract, "Slippage must be non-negative.");

        _slippage = slippagePerContract;
    }

    public FillQuote? TryFill(Order order, IMarketPrices prices)
    {
        var legs = new List<LegFill>(order.Legs.Count);
        var net = 0m;

        foreach (var leg in order.Legs)
        {
            if (prices.GetQuote(leg.Instrument) is not { Mid: { } mid })
                return null;

            // Pay more on buys, receive less on sells. A sell is floored at zero.
            var price = leg.Side == Side.Buy ? mid + _slippage : Math.Max(0m, mid - _slippage);
            // With a 1.20 mid and 0.05 slippage, a buy adds 1.25 and a sell subtracts 1.15 per
            // contract; a sell with a 0.03 mid adds nothing.
            net += (leg.Side == Side.Buy ? price : -price) * leg.Quantity;
            // The leg keeps the unslipped mid beside its slipped price.
            legs.Add(new LegFill(leg.Instrument, leg.SignedQuantity, price, mid));
        }

        // The limit is checked against the slipped net, so slippage alone can turn a fill into no
        // fill.
        return net <= order.NetLimit ? new FillQuote(legs, net) : null;
    }
}
