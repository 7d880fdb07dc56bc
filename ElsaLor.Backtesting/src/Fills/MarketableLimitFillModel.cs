using ElsaLor.Core.Execution;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Fills;

/// <summary>To buy, pay the ask; to sell, take the bid. This is where the spread is lost.</summary>
public sealed class MarketableLimitFillModel : IFillModel
{
    public FillQuote? TryFill(Order order, IMarketPrices prices)
    {
        var fill = MarketableFill.TryCross(order, prices);
        // The limit has the net's sign, so a credit order's limit is negative and a larger credit
        // passes.
        return fill is not null && fill.NetPrice <= order.NetLimit ? fill : null;
    }
}
