/*
 * Current market snapshot plus a parameterless event; covariant in TMarket.
 */
using System;

namespace ElsaLor.Core.MarketData;

public interface IMarketView<out TMarket> where TMarket : IMarketPrices
{
    TMarket Current { get; }
    event Action SliceArrived;
}
