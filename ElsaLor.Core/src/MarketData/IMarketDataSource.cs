using System.Collections.Generic;
using System.Threading;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Core.MarketData;

/// <summary>
/// Market data provider: streams market slices and manages subscriptions.
/// </summary>
public interface IMarketDataSource<TMarket> where TMarket : IMarketPrices
{
    /// <summary>
    /// Yields slices until the stream ends or the token is cancelled.
    /// </summary>
    IAsyncEnumerable<MarketSlice<TMarket>> StreamAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes explicit instruments. The UniverseSpec overload selects them from a specification
    /// instead.
    /// </summary>
    void Subscribe(IEnumerable<IInstrument> instruments);

    /// <summary>
    /// Subscribes to the instruments a universe specification selects.
    /// </summary>
    void Subscribe(UniverseSpec spec);

    void Unsubscribe(IEnumerable<IInstrument> instruments);
}
