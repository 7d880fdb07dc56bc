using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Consumes the greek rows of a feed answer as they decode, before any of them reaches a value:
/// a row the sink does not want costs nothing but skipping past its fields.
/// </summary>
public interface IFeedGreekSink
{
    /// <summary>Whether the contract a row describes is one this run wants.</summary>
    bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right);

    /// <summary>Hands over a row the sink asked for.</summary>
    void Row(in FeedGreekRow row);
}
