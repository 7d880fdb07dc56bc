using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Execution;

/// <summary>
/// Decides how an order fills against the current prices.
/// </summary>
public interface IFillModel
{
    /// <summary>
    /// Called with the current price snapshot. The outcome, filled or not, is the returned
    /// FillQuote, null when the order does not fill.
    /// </summary>
    FillQuote? TryFill(Order order, IMarketPrices prices);
}
