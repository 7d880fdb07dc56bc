using ElsaLor.Core.MarketData;
using ElsaLor.Data.Common;
using ElsaLor.Options;
using ElsaLor.Options.Volatility;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Gathers an hourly greeks body into the strike strip of each bar, a call and a put quote per
/// strike, as the rebuilt VIX reads it. The feed carries no sizes or last price, so those are zero
/// and absent.
/// </summary>
internal sealed class HourlyQuoteSink : IFeedGreekSink
{
    private readonly Dictionary<DateTimeOffset, SortedDictionary<decimal, VixStrikeQuotes>> _bars = new();

    public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right) => true;

    public void Row(in FeedGreekRow row)
    {
        if (!_bars.TryGetValue(row.Timestamp, out var strip))
            _bars[row.Timestamp] = strip = new();
        var quote = new Quote(PriceConversion.ToPrice(row.Bid), PriceConversion.ToAskPrice(row.Ask), 0, 0, null);
        var held = strip.TryGetValue(row.Strike, out var q) ? q : new VixStrikeQuotes(row.Strike, null, null);
        strip[row.Strike] = row.Right == Right.Call ? held with { Call = quote } : held with { Put = quote };
    }

    /// <summary>Each bar's strip, in ascending strike order.</summary>
    public IReadOnlyDictionary<DateTimeOffset, IReadOnlyList<VixStrikeQuotes>> ByBar() =>
        _bars.ToDictionary(b => b.Key, b => (IReadOnlyList<VixStrikeQuotes>)[.. b.Value.Values]);
}
