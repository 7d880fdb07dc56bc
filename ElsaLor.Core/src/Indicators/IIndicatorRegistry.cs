using System;
using QuanTAlib;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Core.Indicators;

/// <summary>
/// Attaches QuanTAlib indicators or callbacks to a price source. Each attachment lasts until its
/// handle is disabled.
/// </summary>
public interface IIndicatorRegistry
{
    /// <summary>Feeds the indicator from the source; returns a detach handle.</summary>
    IIndicatorHandle Enable(PriceSource source, AbstractBase indicator);

    /// <summary>Feeds the source's values to a callback; returns a detach handle.</summary>
    IIndicatorHandle Enable(PriceSource source, Action<TValue> feed);
}
