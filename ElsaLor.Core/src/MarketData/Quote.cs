namespace ElsaLor.Core.MarketData;

/// <summary>
/// One instrument's quote: either side may be missing, and an underlying index may carry only
/// <see cref="Last"/>.
/// </summary>
public sealed record Quote(decimal? Bid, decimal? Ask, int BidSize, int AskSize, decimal? Last)
{
    /// <summary>The midpoint, or null unless both sides are quoted.</summary>
    public decimal? Mid => Bid is { } bid && Ask is { } ask ? (bid + ask) / 2m : null;

    /// <summary>
    /// The width, in the currency a fill of one 100-share contract would charge, below which a
    /// quote is never called blown out; -1 switches the check off.
    /// </summary>
    public decimal WidthFloor { get; init; }

    /// <summary>
    /// A two-sided quote whose bid-ask is wider than its own mid, and not narrower than
    /// <see cref="WidthFloor"/>: no price to mark or trade at.
    /// </summary>
    public bool IsBlownOut => WidthFloor >= 0 && Bid is { } bid && Ask is { } ask
        && ask - bid > (bid + ask) / 2m && (ask - bid) * 100m >= WidthFloor;
}

/// <summary>The price a holding is marked at.</summary>
public static class MarkPrice
{
    /// <summary>The mid, falling back to the last trade; null with no quote or a blown-out one.</summary>
    public static decimal? From(Quote? quote) => quote is null || quote.IsBlownOut ? null : quote.Mid ?? quote.Last;
}

/// <summary>
/// The current trading day's session so far; a value not yet known is null.
/// </summary>
public sealed record DaySession(decimal? Open, decimal? High, decimal? Low, decimal? PreviousClose)
{
    public static DaySession Unknown { get; } = new(null, null, null, null);
}

/// <summary>
/// The market at one instant. <see cref="ClosingSnapshot"/> marks the day's last slice, on which
/// nothing fills and orders are only cancelled.
/// </summary>
public sealed record MarketSlice<TMarket>(DateTimeOffset Timestamp, TMarket Market, bool ClosingSnapshot = false)
    where TMarket : IMarketPrices;
