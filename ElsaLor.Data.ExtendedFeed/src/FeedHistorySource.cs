using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Options.Volatility;
using Right = ElsaLor.Options.Right;
using Root = ElsaLor.Options.Root;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// The extended provider's history source: the run's declared history, walked one market day
/// at a time.
///
/// The spot and the ATM implied volatility are read from the greeks endpoints, which carry the
/// underlying price with the same stamp as the implied volatility and the greeks. A day's bar
/// is built from the minute body at the strike listed nearest the spot; a day missing any
/// requested series is removed from the history.
/// </summary>
public sealed class FeedHistorySource : IHistorySource
{
    /// <summary>
    /// The smallest share of the declared lookback that must be served. Feed-wide rather than
    /// per-series: a day missing any requested one of bars, IV and VIX is removed from the whole
    /// history, because a strategy reading a series must not discover mid-run that a day
    /// vanished under it.
    /// </summary>
    public const double MinimumCoverage = 0.95;

    /// <summary>
    /// The lookback a run needs so that at least <see cref="MinimumCoverage"/> of it can be
    /// served: the requirement derived from the declared number, applied to the same number
    /// the run serves. One place, so the feasibility check and the refusal after the fetch
    /// cannot disagree.
    /// </summary>
    public static int RequiredLookbackDays(int asked) => (int)Math.Ceiling(asked * MinimumCoverage);

    /// <summary>
    /// The side whose contracts are read for the day's bodies.
    /// </summary>
    private const Right BarRight = Right.Call;

    private readonly IFeedHttpClient _client;
    private readonly IExchangeCalendar _calendar;
    private readonly IProgress<HistoryFetchProgress>? _progress;
    /// <summary>
    /// Strikes are cached for the life of the source, across days and across FetchAsync calls,
    /// keyed by wire symbol and expiration. A no-data answer is cached as an empty list, so it is
    /// not asked again.
    /// </summary>
    private readonly Dictionary<(string Symbol, DateOnly Expiry), IReadOnlyList<decimal>> _strikes = new();

    /// <summary>
    /// How often a progress report is written, in walked days. Ten days is a few percent of a
    /// year of declared history: frequent enough that the number never visibly stands still,
    /// infrequent enough that the line is not a per-day write of its own.
    /// </summary>
    private const int ProgressEveryDays = 10;

    public FeedHistorySource(IFeedHttpClient client, IExchangeCalendar calendar, IProgress<HistoryFetchProgress>? progress = null)
    {
        _client = client;
        _calendar = calendar;
        _progress = progress;
    }

    public async Task<StrategyHistory> FetchAsync(HistoryRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        VolatilityDeclaration.RequireSuppliable(request.Spec);

        var wantBars = request.Spec.Series.HasFlag(HistorySeries.UnderlyingBars);
        var wantIv = request.Spec.Series.HasFlag(HistorySeries.AtmIv);
        var wantVix = request.Spec.Series.HasFlag(HistorySeries.Vix);
        var wantWarmup = request.Spec.WarmupDays > 0;

        if (!wantBars && !wantIv && !wantVix && !wantWarmup)
        {
            // A request for nothing makes no feed call.
            return StrategyHistory.Empty;
        }

        try
        {
            // A request for warmup only still returns a history tagged with its source, just with
            // no daily series.
            var daily = (wantBars || wantIv || wantVix)
                ? await WalkAsync(request, new Wanted(wantBars, wantIv, wantVix), ct)
                : new StrategyHistory { Source = HistorySource.Feed };
            var warmup = wantWarmup ? await WalkWarmupAsync(request, ct) : Array.Empty<decimal>();
            return daily with
            {
                WarmupSamples = warmup,
                WarmupInstrument = wantWarmup ? new IndexInstrument(request.Root) : null,
            };
        }
        catch (FeedException failed)
        {
            // Only feed failures become a refusal. Cancellation and any other exception pass
            // through unchanged.
            throw new RunRefusedException(
                "HistoryFetchFailed",
                $"Fetching the declared history for {request.Root} failed. {failed.Message}");
        }
    }

    /// <summary>
    /// One pass over the lookback's trading days followed by the run's own days. Each day's
    /// underlying bar and ATM implied volatility are read from the greeks endpoints and its VIX
    /// close from the run's volatility readings. A day that yields every requested series
    /// becomes a served day; any other day is removed from all of them.
    ///
    /// Once the lookback has been walked, the served share of it must reach
    /// <see cref="MinimumCoverage"/>; otherwise the run is refused with the date the lookback
    /// starts on.
    /// </summary>
    private async Task<StrategyHistory> WalkAsync(HistoryRequest request, Wanted wanted, CancellationToken ct)
    {
        var symbol = FeedRootMap.WireSymbol(new Root(request.Root));
        var lookback = HistoryDays.Lookback(_calendar, request.FirstRunDate, request.Spec.LookbackDays);
        // The lookback days go first and the run's days are appended after them. The walk depends
        // on this order: a position below lookback.Count is a lookback day, and the coverage check
        // fires exactly when the last lookback day has been walked.
        var days = new List<DateOnly>(lookback);
        days.AddRange(HistoryDays.Run(_calendar, request.FirstRunDate, request.LastRunDate));
        // Expirations are fetched only when bars or IV are wanted, because VIX comes from the
        // run's readings.
        var listed = (wanted.Bars || wanted.Iv) ? await _client.GetExpirationsAsync(symbol, ct) : Array.Empty<DateOnly>();
        var vixByDay = wanted.Vix ? LastVixPerDay(request.VolatilityReadings) : null;
        var tally = new WalkTally(days.Count);
        decimal? previousClose = null;

        // A zero report is sent before the first fetch so a listener sees the total at once.
        _progress?.Report(new HistoryFetchProgress(0, 0, days.Count));
        for (var position = 0; position < days.Count; position++)
        {
            ct.ThrowIfCancellationRequested();
            var day = days[position];
            var (bar, iv) = (wanted.Bars || wanted.Iv)
                ? await ReadDayAsync(symbol, listed, day, previousClose, wanted.Bars, wanted.Iv, ct)
                : (null, null);
            var vix = VixOn(vixByDay, day);

            if (bar is { } completed)
            {
                // The close carries into the next day's read as its spot. That day then picks its
                // strike from this close and skips the hourly read for spot. A day with no bar
                // leaves the older close in place.
                previousClose = completed.Close;
            }

            tally.Offer(day, bar, iv, vix, wanted, inLookback: position < lookback.Count);
            var walked = position + 1;
            // The last day is always reported, even when the count is not a multiple of ten.
            if (walked == days.Count || walked % ProgressEveryDays == 0)
            {
                _progress?.Report(new HistoryFetchProgress(walked, tally.Served, days.Count));
            }

            // Coverage is checked here, before any run day is fetched, so a history that falls
            // short is refused without paying for the rest of the walk. With an empty lookback,
            // walked never equals zero and the check never runs; RequiredLookbackDays(0) would be
            // 0 anyway.
            if (walked == lookback.Count)
            {
                RequireCoverage(request.Spec.Series, tally.ServedLookback, lookback);
            }
        }

        return new StrategyHistory
        {
            Underlying = DailyBarSeries.Of(tally.Bars),
            AtmIv = DailyValueSeries.Of(tally.Ivs),
            Vix = DailyValueSeries.Of(tally.Vix),
            Source = HistorySource.Feed,
            Coverage = new HistoryCoverage(request.Spec.LookbackDays, tally.ServedLookback),
        };
    }

    private static decimal? VixOn(Dictionary<DateOnly, decimal>? vixByDay, DateOnly day) =>
        vixByDay is not null && vixByDay.TryGetValue(day, out var close) ? close : null;

    private Dictionary<DateOnly, decimal> LastVixPerDay(IReadOnlyList<VolatilityReading> readings)
    {
        var latest = new Dictionary<DateOnly, (DateTimeOffset AsOf, decimal Close)>();
        foreach (var reading in readings)
        {
            if (reading.Index != VolatilityIndex.Vix)
            {
                continue;
            }

            // Readings are grouped by the calendar's trading day, not the calendar date of AsOf.
            // The latest reading in a day wins; on an equal AsOf the first one seen is kept.
            var day = _calendar.TradingDayOf(reading.AsOf);
            if (!latest.TryGetValue(day, out var held) || reading.AsOf > held.AsOf)
            {
                latest[day] = (reading.AsOf, reading.Value);
            }
        }

        return latest.ToDictionary(kv => kv.Key, kv => kv.Value.Close);
    }

    /// <summary>
    /// One day's underlying bar and ATM IV, read against the same hourly bodies so that each
    /// expiration's hourly body is fetched at most once for the day.
    /// </summary>
    private async Task<(DailyBar? Bar, decimal? Iv)> ReadDayAsync(
        string symbol, IReadOnlyList<DateOnly> listed, DateOnly day, decimal? previousClose, bool wantBars, bool wantIv, CancellationToken ct)
    {
        // This cache is keyed by expiration only, so it must be new for each day. Reusing it
        // across days would serve one day's hourly body for another.
        var hourly = new Dictionary<DateOnly, byte[]>();
        // IV is read before the bar so the hourly bodies it fetches are already cached when the
        // bar reads them.
        var iv = wantIv ? await ReadAtmIvAsync(symbol, listed, day, hourly, ct) : null;
        var bar = wantBars ? await ReadBarAsync(symbol, listed, day, previousClose, hourly, ct) : null;
        return (bar, iv);
    }

    private async Task<IReadOnlyList<decimal>> WalkWarmupAsync(HistoryRequest request, CancellationToken ct)
    {
        var symbol = FeedRootMap.WireSymbol(new Root(request.Root));
        var days = HistoryDays.Lookback(_calendar, request.FirstRunDate, request.Spec.WarmupDays);
        var listed = await _client.GetExpirationsAsync(symbol, ct);
        var samples = new List<decimal>();
        decimal? previousClose = null;

        foreach (var day in days)
        {
            ct.ThrowIfCancellationRequested();
            // Warmup passes a fresh cache for every day, so no hourly body is shared between days.
            var body = await DayMinutesAsync(symbol, listed, day, previousClose, new(), ct);
            if (body.Length == 0)
            {
                continue;
            }

            var sink = new MinuteSink();
            GreeksWire.Read(body, sink);
            var minutes = sink.Build();
            if (minutes.Count != 0)
            {
                samples.AddRange(minutes);
                // The day's last minute sample becomes the next day's spot, mirroring the daily
                // walk's use of the close.
                previousClose = minutes[^1];
            }
        }

        return samples;
    }

    /// <summary>
    /// The day's ATM IV from the last bar of each bracketing expiration's hourly body, priced
    /// against the spot of the first expiration that answered.
    /// </summary>
    private async Task<decimal?> ReadAtmIvAsync(string symbol, IReadOnlyList<DateOnly> listed, DateOnly day, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        var quotes = new List<(decimal Strike, Right Right, DateOnly Expiration, double Iv)>();
        decimal? spot = null;

        foreach (var expiry in HistoryExpiry.BracketingTarget(listed, day, 30))
        {
            var last = await LastHourlyBarAsync(symbol, expiry, day, hourly, ct);
            if (last is not { Any: true })
            {
                continue;
            }

            // The spot comes from the first expiration that answered. Later expirations add quotes
            // but do not replace it.
            spot ??= last.Spot;
            quotes.AddRange(last.Quotes);
        }

        // With no answering expiration there is no spot, and the day has no IV.
        return spot is { } underlying
            ? AtmIvCalculator.FromQuotes(quotes, underlying, day, 30)
            : null;
    }

    private async Task<DailyBar?> ReadBarAsync(string symbol, IReadOnlyList<DateOnly> listed, DateOnly day, decimal? previousClose, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        var body = await DayMinutesAsync(symbol, listed, day, previousClose, hourly, ct);
        if (body.Length == 0)
        {
            return null;
        }

        var sink = new BarSink();
        GreeksWire.Read(body, sink);
        return sink.Build(day);
    }

    /// <summary>
    /// The day's minute body at the strike nearest the spot, from the first candidate
    /// expiration that answers. Returns an empty body when no expiration yielded data, or when
    /// an expiration had an hourly body but no minutes: the day is then removed from the sample
    /// rather than given an invented body.
    /// </summary>
    private async Task<byte[]> DayMinutesAsync(string symbol, IReadOnlyList<DateOnly> listed, DateOnly day, decimal? previousClose, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        foreach (var expiry in HistoryExpiry.BarCandidates(listed, day, 30))
        {
            // A known previous close means the hourly body is not fetched just to learn the spot.
            // Only the first walked day, or a day after a run of missing bars, needs it.
            var spot = previousClose ?? (await LastHourlyBarAsync(symbol, expiry, day, hourly, ct))?.Spot;
            if (spot is not { } underlying)
            {
                continue;
            }

            var minutes = await StrikeMinutesAsync(symbol, expiry, day, underlying, hourly, ct);
            if (minutes.Length != 0)
            {
                return minutes;
            }

            // If the expiration priced hourly but no minute body was found, the search stops here
            // and does not fall through to the next candidate. Otherwise the day would get a body
            // from a different expiration.
            if ((await HourlyBodyAsync(symbol, expiry, day, hourly, ct)).Length != 0)
            {
                return Array.Empty<byte>();
            }
        }

        return Array.Empty<byte>();
    }

    /// <summary>
    /// The minute body at the strike listed nearest the spot. When that strike has none, the
    /// day's hourly body is swept for the strikes that actually priced, and the nearest of
    /// those is tried unless it is the strike already tried.
    /// </summary>
    private async Task<byte[]> StrikeMinutesAsync(string symbol, DateOnly expiry, DateOnly day, decimal spot, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        // A null nearest strike, from an empty or no-data strike list, goes straight to the hourly
        // sweep.
        var listed = HistoryStrike.NearestTo(await StrikesAsync(symbol, expiry, ct), spot);
        if (listed is { } first)
        {
            var body = await FeedBodies.OrEmptyAsync(() => _client.GetStrikeGreeksAsync(symbol, expiry, day, first, Right.Call, ct));
            if (body.Length != 0)
            {
                return body;
            }
        }

        var sweep = await HourlyBodyAsync(symbol, expiry, day, hourly, ct);
        if (sweep.Length == 0)
        {
            return Array.Empty<byte>();
        }

        var sink = new QuotedStrikeSink(Right.Call);
        GreeksWire.Read(sweep, sink);
        // Refetching the strike that already came back empty is skipped. When no strike was
        // listed, listed is null and any priced strike is tried.
        if (HistoryStrike.NearestTo(sink.Strikes, spot) is not { } priced || priced == listed)
        {
            return Array.Empty<byte>();
        }

        return await FeedBodies.OrEmptyAsync(() => _client.GetStrikeGreeksAsync(symbol, expiry, day, priced, Right.Call, ct));
    }

    /// <summary>
    /// The day's hourly body, fetched once per expiration and kept in the day's cache.
    /// </summary>
    private async Task<byte[]> HourlyBodyAsync(string symbol, DateOnly expiry, DateOnly day, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        if (!hourly.TryGetValue(expiry, out var body))
        {
            body = await FeedBodies.OrEmptyAsync(() => _client.GetHourlyGreeksAsync(symbol, expiry, day, ct));
            // An empty body is cached as well, so a missing hourly body is not requested again
            // within the day.
            hourly[expiry] = body;
        }

        return body;
    }

    private async Task<LastBarSink?> LastHourlyBarAsync(string symbol, DateOnly expiry, DateOnly day, Dictionary<DateOnly, byte[]> hourly, CancellationToken ct)
    {
        var body = await HourlyBodyAsync(symbol, expiry, day, hourly, ct);
        if (body.Length == 0)
        {
            return null;
        }

        var sink = new LastBarSink(expiry);
        GreeksWire.Read(body, sink);
        return sink.Any ? sink : null;
    }

    private async Task<IReadOnlyList<decimal>> StrikesAsync(string symbol, DateOnly expiry, CancellationToken ct)
    {
        if (_strikes.TryGetValue((symbol, expiry), out var cached))
        {
            return cached;
        }

        IReadOnlyList<decimal> listed;
        try
        {
            listed = await _client.GetStrikesAsync(symbol, expiry, ct);
        }
        catch (FeedException failed) when (failed.IsNoData)
        {
            listed = Array.Empty<decimal>();
        }

        _strikes[(symbol, expiry)] = listed;
        return listed;
    }

    private static void RequireCoverage(HistorySeries series, int got, IReadOnlyList<DateOnly> lookback)
    {
        var asked = lookback.Count;
        // For example, 252 days asked needs ceil(252 × 0.95) = ceil(239.4) = 240 served.
        var required = RequiredLookbackDays(asked);
        if (got >= required)
        {
            return;
        }

        throw new RunRefusedException(
            "HistoryIncomplete",
            $"DefineHistory asked for {asked} trading days of {series} and the feed served {got}; "
            + $"at least {required} are needed. The lookback starts on {lookback[0]:yyyy-MM-dd}. If that "
            + "is before the market data's coverage window, shorten it or start the run later. If it is inside the window, "
            + "the market data is missing those days and changing the strategy will not bring them back: "
            + "do not remove DefineHistory, contact support instead.");
    }

    private readonly record struct Wanted(bool Bars, bool Iv, bool Vix);

    /// <summary>
    /// What one walk accepts per day and what it reports. A day is offered once and becomes a
    /// served day only when every requested series is complete: the sample counts days, not
    /// (day, series) pairs.
    /// </summary>
    private sealed class WalkTally(int capacity)
    {
        public List<DailyBar> Bars { get; } = new(capacity);
        public List<DailyValue> Ivs { get; } = new(capacity);
        public List<DailyValue> Vix { get; } = new(capacity);

        /// <summary>Days whose requested series were all complete: the integrity count.</summary>
        public int Served { get; private set; }

        /// <summary>
        /// Served days inside the declared lookback: the number a strategy's warmup draws on and
        /// the number the supply requirement is measured against.
        /// </summary>
        public int ServedLookback { get; private set; }

        public void Offer(DateOnly day, DailyBar? bar, decimal? iv, decimal? vix, Wanted wanted, bool inLookback)
        {
            // A series that was not requested never blocks a day; a requested series that is
            // missing removes the day from every series.
            var byBar = !wanted.Bars || bar is not null;
            var byIv = !wanted.Iv || iv is not null;
            var byVix = !wanted.Vix || vix is not null;
            if (!byBar || !byIv || !byVix)
            {
                return;
            }

            // Served counts run days as well as lookback days. Only ServedLookback is measured
            // against the requirement.
            Served++;
            if (inLookback)
            {
                ServedLookback++;
            }
            if (bar is { } completed)
            {
                Bars.Add(completed);
            }

            if (iv is { } readIv)
            {
                Ivs.Add(new DailyValue(day, readIv));
            }

            if (vix is { } close)
            {
                Vix.Add(new DailyValue(day, close));
            }
        }
    }

    private sealed class MinuteSink : IFeedGreekSink
    {
        private readonly Dictionary<DateTimeOffset, decimal> _byMinute = new();

        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right)
        {
            var spot = PriceConversion.ToPrice(underlyingPrice);
            // The pattern `not > 0m` also rejects a null price, so a missing or non-positive spot
            // never enters the series.
            if (spot is not > 0m)
            {
                return false;
            }

            // TryAdd keeps the first row seen for each minute. Returning false means Row is never
            // called for this sink.
            _byMinute.TryAdd(timestamp, spot.Value);
            return false;
        }

        public void Row(in FeedGreekRow row) { }

        /// <summary>First quote of each minute, in time order.</summary>
        public IReadOnlyList<decimal> Build() =>
            _byMinute.Count == 0
                ? Array.Empty<decimal>()
                : _byMinute.OrderBy(r => r.Key).Select(r => r.Value).ToArray();
    }

    private sealed class BarSink : IFeedGreekSink
    {
        private decimal _open, _close, _high, _low;
        private bool _any;
        private DateTimeOffset _first = DateTimeOffset.MaxValue;
        private DateTimeOffset _last = DateTimeOffset.MinValue;

        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right)
        {
            var spot = PriceConversion.ToPrice(underlyingPrice);
            if (spot is not > 0m)
            {
                return false;
            }

            if (!_any)
            {
                _high = _low = spot.Value;
                _any = true;
            }
            else
            {
                _high = Math.Max(_high, spot.Value);
                _low = Math.Min(_low, spot.Value);
            }

            // Open and close are chosen by timestamp rather than arrival order, so rows may arrive
            // in any order. On an equal timestamp, the first row keeps the open and the close.
            if (timestamp < _first)
            {
                _first = timestamp;
                _open = spot.Value;
            }

            if (timestamp > _last)
            {
                _last = timestamp;
                _close = spot.Value;
            }

            return false;
        }

        public void Row(in FeedGreekRow row) { }

        public DailyBar? Build(DateOnly day) =>
            _any ? new DailyBar(day, _open, _high, _low, _close) : null;
    }

    /// <summary>
    /// The strikes one side's rows priced in a body: a row counts when it carries a positive
    /// underlying price. The rows' greeks are not read.
    /// </summary>
    private sealed class QuotedStrikeSink(Right right) : IFeedGreekSink
    {
        private readonly HashSet<decimal> _strikes = new();

        public IReadOnlyCollection<decimal> Strikes => _strikes;

        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right side)
        {
            if (side == right && PriceConversion.ToPrice(underlyingPrice) is > 0m)
            {
                _strikes.Add(strike);
            }

            return false;
        }

        public void Row(in FeedGreekRow row) { }
    }

    /// <summary>
    /// Keeps the rows of the body's latest moment that carries a positive underlying price,
    /// tagged with the expiration it is given, and that moment's spot: IVs read at different
    /// moments of one body can straddle a market move.
    /// </summary>
    private sealed class LastBarSink(DateOnly expiry) : IFeedGreekSink
    {
        private decimal _spot;
        private readonly List<(decimal Strike, Right Right, DateOnly Expiration, double Iv)> _quotes = new();
        private DateTimeOffset _at = DateTimeOffset.MinValue;

        public bool Any => _quotes.Count > 0;
        public decimal Spot => _spot;
        public IReadOnlyList<(decimal Strike, Right Right, DateOnly Expiration, double Iv)> Quotes => _quotes;

        public bool Wants(DateTimeOffset timestamp, double? underlyingPrice, decimal strike, Right right)
        {
            var spot = PriceConversion.ToPrice(underlyingPrice);
            // Rows older than the latest moment seen are dropped. A row at the same moment is kept
            // and added to that moment's quotes.
            if (spot is not > 0m || timestamp < _at)
            {
                return false;
            }

            if (timestamp > _at)
            {
                _at = timestamp;
                _spot = spot.Value;
                // A newer moment discards the earlier quotes so that every IV shares one spot.
                _quotes.Clear();
            }

            // Returning true asks the reader to deliver this row to Row.
            return true;
        }

        public void Row(in FeedGreekRow row)
        {
            // Rows without an IV are dropped. If the latest moment carries no IV at all, Any is
            // false and the expiration counts as not answering, even though a spot was seen.
            if (row.Iv is { } iv)
            {
                _quotes.Add((row.Strike, row.Right, expiry, iv));
            }
        }
    }
}
