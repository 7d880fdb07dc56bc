using System;
using System.Collections.Generic;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Core.Execution;

/// <summary>
/// Expiry settlement and early assignment of portfolio positions.
/// </summary>
public interface ISettlementModel<in TMarket> where TMarket : IMarketPrices
{
    /// <summary>
    /// Settles positions expiring up to <paramref name="settledThrough"/> and returns
    /// the settlement fills.
    /// </summary>
    IReadOnlyList<Fill> SettleExpiring(IPortfolio portfolio, TMarket market,
        DateOnly settledThrough, DateTimeOffset now);

    /// <summary>
    /// Applies early assignments up to <paramref name="settledThrough"/>.
    /// </summary>
    /// <returns>The assignments applied.</returns>
    IReadOnlyList<EarlyAssignment> AssignEarly(IPortfolio portfolio, TMarket market,
        DateOnly settledThrough, DateTimeOffset now);
}
