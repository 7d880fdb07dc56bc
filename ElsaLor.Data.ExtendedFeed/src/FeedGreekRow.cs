/*
 * Holds one timestamped row of option quotes and greeks for a single strike and right.
 */
using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Every price, greek and volatility field is nullable, so a row can lack any of them.
/// </summary>
public readonly record struct FeedGreekRow(
    DateTimeOffset Timestamp,
    decimal Strike,
    Right Right,
    double? Bid,
    double? Ask,
    double? Delta,
    double? Theta,
    double? Vega,
    double? Rho,
    double? Iv,
    double? UnderlyingPrice);
