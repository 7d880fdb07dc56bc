using System;
using System.Collections.Generic;

using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

/// <summary>
/// Replays supplied slices as a market-data feed.
/// <para>Ignores any subscription, including a <see cref="UniverseSpec"/> a strategy asks for,
/// and replays whatever slices it was constructed with.</para>
/// </summary>
public sealed class InMemoryMarketDataSource<TMarket> : IMarketDataSource<TMarket>
    where TMarket : IMarketPrices
{
    private readonly IReadOnlyList<MarketSlice<TMarket>> _slices;

    public InMemoryMarketDataSource(IEnumerable<MarketSlice<TMarket>> slices)
    {
        // ToList copies the slices once, so every StreamAsync call replays the same list and later
        // changes to the source sequence do not reach it.
        _slices = slices.ToList();
    }

    public async IAsyncEnumerable<MarketSlice<TMarket>> StreamAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var slice in _slices)
        {
            // Cancellation is checked before each slice, so a cancelled run stops between slices
            // and never inside one.
            cancellationToken.ThrowIfCancellationRequested();
            yield return slice;
            // Task.Yield makes each step after the first return asynchronously, even though every
            // slice is already in memory.
            await Task.Yield();
        }
    }

    public void Subscribe(IEnumerable<IInstrument> instruments)
    {
    }

    public void Subscribe(UniverseSpec spec)
    {
    }

    public void Unsubscribe(IEnumerable<IInstrument> instruments)
    {
    }
}
