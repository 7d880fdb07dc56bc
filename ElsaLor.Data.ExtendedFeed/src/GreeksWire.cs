namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// The greeks endpoints' csv body, read by <see cref="FeedCsv"/>: a header line naming
/// timestamp, strike, right, bid, ask, delta, theta, vega, rho, iv and underlying_price, then one
/// row per contract and bar.
/// </summary>
internal static class GreeksWire
{
    /// <summary>True when a header line is followed by at least one row.</summary>
    internal static bool HasRows(ReadOnlySpan<byte> body) => FeedCsv.HasGreekRows(body);

    /// <summary>Hands every row of the body to the sink, the ones it wants in full.</summary>
    internal static void Read(ReadOnlySpan<byte> body, IFeedGreekSink sink) => FeedCsv.ReadGreeks(body, sink);
}
