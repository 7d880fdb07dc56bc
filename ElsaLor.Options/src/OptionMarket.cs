using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Options;

/// <summary>
/// A snapshot of the option market at one simulated timestamp: an option
/// chain plus the underlying's own price, satisfying the price contracts
/// the core engine looks at. Option contracts are quoted from the chain;
/// the underlying is quoted at its last price only.
/// </summary>
/// <remarks>
/// Strike/expiry/delta selection stays with the caller — this carries none of
/// it, only the chain's already-resolved quotes and the underlying's price. A
/// null <see cref="Day"/> defaults to <c>DaySession.Unknown</c>.
/// </remarks>
public sealed class OptionMarket : IMarketPrices, IUnderlyingPrice, IDayPrices
{
    private readonly OptionChain _chain;
    private readonly IInstrument _underlying;
    private readonly DaySession _day;

    public OptionMarket(OptionChain chain, IInstrument underlying, DaySession? day = null)
    {
        _chain = chain;
        _underlying = underlying;
        // A missing session becomes DaySession.Unknown, so Day is never null.
        _day = day ?? DaySession.Unknown;
    }

    /// <summary>The underlying's last price at this snapshot.</summary>
    public decimal Underlying => _chain.Underlying;

    public OptionChain Chain => _chain;

    public IInstrument UnderlyingInstrument => _underlying;

    public DaySession Day => _day;

    public Quote? GetQuote(IInstrument instrument)
    {
        // Chain contracts are tried first. A contract not in the chain falls through to the
        // underlying check and then to null.
        if (instrument is OptionContract c && _chain.Get(c) is { } quote)
            return quote.Quote;
        if (instrument.Equals(_underlying))
            return new Quote(null, null, 0, 0, _chain.Underlying);
        return null;
    }
}
