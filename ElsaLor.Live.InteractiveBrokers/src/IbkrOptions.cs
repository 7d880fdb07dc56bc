/*
 * Holds the IBKR connector settings as an immutable record. Only Envelope must be supplied; the
 * defaults are delayed market data, one-second slices, up to 90 streaming lines and the Spx
 * underlying.
 */
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>Strategy options for the IBKR live connector.</summary>
public sealed record IbkrOptions
{
    public IbkrMarketDataType MarketDataType { get; init; } = IbkrMarketDataType.Delayed;
    public bool RequireLiveData { get; init; } = false;
    public TimeSpan SliceInterval { get; init; } = TimeSpan.FromSeconds(1);
    public int MaxStreamingLines { get; init; } = 90;
    public required OptionSelector Envelope { get; init; }
    public OptionSelector? Band { get; init; }
    public bool OpenInterest { get; init; } = false;
    public bool StreamVix { get; init; } = false;
    public OptionUnderlying Underlying { get; init; } = OptionUnderlying.Spx;
    public string BrokerName { get; init; } = "IBKR";
}
