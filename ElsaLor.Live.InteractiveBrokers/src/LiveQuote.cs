/*
 * Accumulates streaming tick updates for one instrument and exposes the latest state as a Quote,
 * as Greeks and as per-right open interest. Apply overwrites one field per tick kind, and the
 * readers report whatever has arrived so far.
 */
using ElsaLor.Core.MarketData;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

public sealed class LiveQuote
{
    decimal? _bid;
    decimal? _ask;
    decimal? _last;
    int _bidSize;
    int _askSize;
    long? _callOpenInterest;
    long? _putOpenInterest;
    TickGreeks? _greeks;

    public void Apply(TickUpdate u)
    {
        switch (u.Kind)
        {
            case TickKind.Bid: _bid = u.Price; break;
            case TickKind.Ask: _ask = u.Price; break;
            case TickKind.Last: _last = u.Price; break;
            case TickKind.BidSize: _bidSize = u.Size ?? 0; break;
            case TickKind.AskSize: _askSize = u.Size ?? 0; break;
            case TickKind.CallOpenInterest: _callOpenInterest = u.Size is int n ? n : null; break;
            case TickKind.PutOpenInterest: _putOpenInterest = u.Size is int m ? m : null; break;
            case TickKind.Computation:
                // A computation tick without greeks keeps the previous values instead of clearing
                // them.
                if (u.Greeks is not null) _greeks = u.Greeks;
                break;
        }
    }

    public Quote ToQuote()
    {
        // A non-positive ask is reported as missing, and its size is zeroed with it. For example,
        // an ask of 0 with size 5 yields Ask null and AskSize 0.
        decimal? ask = _ask is { } a && a > 0m ? a : null;
        return new Quote(
            Bid: _bid,
            Ask: ask,
            BidSize: _bidSize,
            AskSize: ask is null ? 0 : _askSize,
            Last: _last);
    }

    public long? OpenInterestFor(Right right) =>
        right == Right.Call ? _callOpenInterest : _putOpenInterest;

    public Greeks ToGreeks() => new(
        Delta: _greeks?.Delta ?? 0.0,
        Gamma: _greeks?.Gamma,
        Theta: _greeks?.Theta ?? 0.0,
        Vega: _greeks?.Vega ?? 0.0,
        Rho: 0.0,
        ImpliedVol: _greeks?.ImpliedVol ?? 0.0);
}
