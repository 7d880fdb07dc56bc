/*
 * Runs the extended source's readers against a FeedServer on a free loopback port: the catalog,
 * the tick source, the grid source, the rebuilt VIX and the history source. Their output is
 * checked against rows that RawAsync fetches directly from the server's greeks endpoint. Each test
 * instance starts its own server and HttpClient, and Dispose releases the client, the HttpClient
 * and the server in that order.
 */
using System.Globalization;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Options;
using FeedServer = ExtendedFeed.FeedServer;

namespace ElsaLor.Tests.ExtendedFeed;

/// <summary>The extended source's readers against the feed stand-in, started here on a free loopback port.</summary>
public sealed class FeedSourceTests : IDisposable
{
    /// <summary>
    /// SPX's underlying narrowed by a with-expression to the SPXW root alone.
    /// </summary>
    static readonly OptionUnderlying Spxw = OptionUnderlying.Spx with { Roots = [Root.SPXW] };
    static readonly DateOnly Day = new(2025, 12, 15);
    /// <summary>
    /// A fixed UTC−5 offset, US Eastern standard time in December; the feed's timestamps are read
    /// as Eastern local times.
    /// </summary>
    static readonly TimeSpan Est = TimeSpan.FromHours(-5);
    readonly FeedServer _feed = new(CaptureHost.FreePort());
    readonly HttpClient _http = new();
    readonly FeedHttpClient _client;
    readonly UsCboeOptionsCalendar _calendar = new();

    public FeedSourceTests()
    {
        _feed.Start();
        _client = new FeedHttpClient(_http, new FeedOptions { BaseUrl = new Uri(_feed.Url) });
    }

    /// <summary>The stand-in's own greeks rows for a query: (stamp, strike, right) to (bid, ask, spot).</summary>
    async Task<Dictionary<(DateTimeOffset, decimal, char), (decimal Bid, decimal Ask, decimal Spot)>> RawAsync(string query)
    {
        var rows = new Dictionary<(DateTimeOffset, decimal, char), (decimal, decimal, decimal)>();
        // The response is CSV: the header line is skipped and empty lines are dropped.
        var lines = (await _http.GetStringAsync($"{_feed.Url}v3/option/history/greeks/first_order?symbol=SPXW&{query}")).Split('\n');
        foreach (var f in lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split(',')))
        {
            decimal D(int i) => decimal.Parse(f[i], CultureInfo.InvariantCulture);
            // Column 0 is the timestamp, 1 the strike and the first character of 2 the right.
            // Columns 3 and 4 hold the bid and ask, and column 10 the spot.
            var stamp = new DateTimeOffset(DateTime.ParseExact(f[0], "yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture), Est);
            rows[(stamp, D(1), f[2][0])] = (D(3), D(4), D(10));
        }
        return rows;
    }

    [Fact]
    public async Task The_grid_source_streams_the_feeds_quotes_minute_by_minute()
    {
        var catalogSource = new FeedSymbolCatalogSource(_client, Spxw, Day, Day.AddDays(14));
        var tickSource = new FeedTickSource(_client, await catalogSource.LoadAsync(CancellationToken.None), Spxw);
        var envelope = OptionSelector.All.Roots(Root.SPXW).DteBetween(0, 7);
        // From Monday 2025-12-15, Dte(2) selects the 2025-12-17 expiry. StrikeCountPerSide = 1
        // keeps one strike on each side of spot, which is why exactly two strikes appear below.
        var band = envelope.Dte(2).ForRight(Right.Call) with { StrikeCountPerSide = 1 };
        var source = new GridOptionDataSource(catalogSource, tickSource, _calendar, new OptionStreamScope(envelope, band, Day, Day, Spxw));

        var slices = new List<MarketSlice<OptionMarket>>();
        await foreach (var slice in source.StreamAsync())
            slices.Add(slice);

        // 391 slices: every minute from 09:30 to 16:00 inclusive, the last being the closing
        // snapshot.
        Assert.Equal(391, slices.Count);
        Assert.Equal(new DateTimeOffset(2025, 12, 15, 9, 30, 0, Est), slices[0].Timestamp);
        Assert.True(slices[^1].ClosingSnapshot);
        var strikes = slices[0].Market.Chain.Quotes.Select(q => q.Strike).ToList();
        Assert.Equal(2, strikes.Count);
        // The lower strike is strictly below spot and the upper at or above it.
        Assert.True(strikes[0] < slices[0].Market.Underlying && slices[0].Market.Underlying <= strikes[1]);
        var raw = await RawAsync($"expiration=20251217&date=20251215&interval=1m&right=CALL&strike_min={strikes[0]}&strike_max={strikes[1]}");
        // The closing snapshot is left out of the row-by-row comparison.
        foreach (var slice in slices.SkipLast(1))
        {
            Assert.Equal(2, slice.Market.Chain.Quotes.Count);
            foreach (var quote in slice.Market.Chain.Quotes)
            {
                var (bid, ask, spot) = raw[(slice.Timestamp, quote.Strike, 'C')];
                Assert.Equal((new DateOnly(2025, 12, 17), bid, ask, spot), (quote.Expiry, quote.Bid, quote.Ask, slice.Market.Underlying));
            }
        }
    }

    [Fact]
    public async Task A_declared_history_gets_daily_bars_and_a_rebuilt_VIX_from_the_feed()
    {
        // The three trading days before Day, in date order.
        var lookback = HistoryDays.Lookback(_calendar, Day, 3);
        var readings = await new RebuiltVixSource(_client, _calendar)
            .FetchAsync(new VolatilityRequest(new HashSet<VolatilityIndex> { VolatilityIndex.Vix }, lookback[0], Day), CancellationToken.None);
        var request = new HistoryRequest("SPX", Day, Day, HistorySpec.Of(3, HistorySeries.UnderlyingBars | HistorySeries.Vix))
            { VolatilityReadings = readings };

        var history = await new FeedHistorySource(_client, _calendar).FetchAsync(request, CancellationToken.None);

        DateOnly[] days = [.. lookback, Day];
        // Four days of six hourly readings give 24.
        Assert.Equal(days.Length * 6, readings.Count); // hourly, 10:30 to 15:30
        Assert.All(readings, r => Assert.InRange(r.Value, 10m, 30m));
        // Each day's VIX in the history is the last reading dated that day.
        Assert.Equal(days.Select(d => readings.Last(r => DateOnly.FromDateTime(r.AsOf.DateTime) == d).Value), history.Vix.Select(v => v.Value));
        Assert.Equal(days, history.Underlying.Select(b => b.Date));
        // All declared days were served, so coverage is complete.
        Assert.True(history.Coverage.IsComplete);
        // The run day's bar is the path the feed's minute rows carry (on its Monday expiry).
        var spots = (await RawAsync("expiration=20251215&date=20251215&interval=1m&right=CALL&strike=5000"))
            .OrderBy(r => r.Key.Item1).Select(r => r.Value.Spot).ToList();
        var bar = history.Underlying[^1];
        // The run day's bar takes its open and close from the first and last minute spots in time
        // order, and its high and low from their maximum and minimum.
        Assert.Equal((spots[0], spots.Max(), spots.Min(), spots[^1]), (bar.Open, bar.High, bar.Low, bar.Close));
    }

    public void Dispose()
    {
        _client.Dispose();
        _http.Dispose();
        _feed.Dispose();
    }
}
