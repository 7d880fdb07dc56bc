/*
 * Read-only portfolio view of cash, realized PnL and positions keyed by instrument; the valuation
 * methods take prices as an argument.
 */
using System.Collections.Generic;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Core.Portfolios;

public interface IPortfolio
{
    decimal Cash { get; }
    decimal RealizedPnl { get; }
    bool HasOpenPositions { get; }
    IReadOnlyDictionary<IInstrument, IPosition> Positions { get; }
    decimal MarketValue(IMarketPrices prices);
    decimal Equity(IMarketPrices prices);
}
