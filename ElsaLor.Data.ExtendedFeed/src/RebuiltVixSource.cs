using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.MarketData;
using ElsaLor.Data.Common;
using ElsaLor.Options;
using ElsaLor.Options.Volatility;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Computes the 30-day index the way Cboe does, from the extended feed's own option chains.
/// </summary>
/// <remarks>
/// The feed publishes no volatility index, so the series the run marks against is computed:
/// the SPX option chains of the expirations that bracket thirty days to expiry are read at
/// every hourly bar, and the variance formula turns the strips into a percentage. Nothing is
/// carried between trading days, so a day whose chain is missing reads as a gap and never
/// holds the last value.
/// </remarks>
public sealed class RebuiltVixSource(
    IFeedHttpClient client,
    IExchangeCalendar calendar,
    IProgress<HistoryFetchProgress>? progress = null) : IVolatilityIndexSource
{
    /// <summary>
    /// The rate carried into both expirations: a constant 2.5% annual rate expressed as a
    /// decimal, in place of a live yield.
    /// </summary>
    public const double AnnualRate = 0.025;

    /// <summary>
    /// The first bar a reading is taken at: ten thirty ET.
    /// </summary>
    public static readonly TimeOnly FirstReadingEt = new(10, 30);

    /// <summary>
    /// The last bar a reading is taken at: three thirty ET.
    /// </summary>
    public static readonly TimeOnly LastReadingEt = new(15, 30);

    /// <summary>
    /// The time of day the expirations settle at: four o'clock.
    /// </summary>
    public static readonly TimeOnly SettlementTime = new(16, 0);

    /// <summary>How many trading days pass between two progress reports.</summary>
    private const int ProgressEveryDays = 10;

    private readonly IFeedHttpClient _client = client;
    private readonly IExchangeCalendar _calendar = calendar;
    private readonly IProgress<HistoryFetchProgress>? _progress = progress;

    /// <inheritdoc/>
    public VolatilityOrigin Origin => VolatilityOrigin.Rebuilt;

    /// <inheritdoc/>
    public bool Supports(VolatilityIndex index) => index == VolatilityIndex.Vix;

    /// <inheritdoc/>
    public async Task<IReadOnlyList<VolatilityReading>> FetchAsync(
        VolatilityRequest request, CancellationToken ct)
    {
        // Any requested index this source cannot supply fails the whole request, even when the
        // 30-day index is requested too.
        if (request.Indices.Where(requested => !Supports(requested)).Cast<VolatilityIndex?>().FirstOrDefault() is { } unsupported)
        {
            throw new ArgumentException($"The rebuilt source cannot supply {unsupported}.", nameof(request));
        }

        // An empty index list falls through to here and returns no readings without touching the
        // feed.
        if (!request.Indices.Contains(VolatilityIndex.Vix))
        {
            return [];
        }

        try
        {
            var symbol = FeedRootMap.WireSymbol(Root.SPX);
            // The listed expirations are fetched once and shared by every day in the range.
            var listed = await _client.GetExpirationsAsync(symbol, ct);
            var days = HistoryDays.Run(_calendar, request.FirstDate, request.LastDate);
            // The first report carries zero walked and zero served days with the total, so a
            // listener knows the range size before any chain is read.
            _progress?.Report(new HistoryFetchProgress(0, 0, days.Count));

            var readings = new List<VolatilityReading>();
            var walked = 0;
            var served = 0;
            foreach (var day in days)
            {
                ct.ThrowIfCancellationRequested();

                var dayReadings = await ReadDayAsync(symbol, listed, day, ct);
                readings.AddRange(dayReadings);
                ++walked;
                if (dayReadings.Count > 0)
                {
                    // A day counts as served when at least one bar produced a reading, whatever
                    // the number of bars.
                    ++served;
                }

                // The test on the last day makes the final report always fire, even when the day
                // count is not a multiple of ten.
                if (walked % ProgressEveryDays == 0 || walked == days.Count)
                {
                    _progress?.Report(new HistoryFetchProgress(walked, served, days.Count));
                }
            }

            return readings;
        }
        catch (FeedException error)
        {
            // Only feed failures become a refused run; cancellation and other exceptions pass
            // through unchanged.
            throw new RunRefusedException(
                "HistoryFetchFailed", "Fetching the SPX option chains the rebuilt VIX is computed from failed. " + error.Message);
        }
    }

    /// <summary>
    /// Reads one trading day's index at every hourly bar inside the trading window, or returns
    /// nothing at all when no bracketing expiry is listed or an expiry has no recorded chain.
    /// A bar whose strips cannot be computed is skipped.
    /// </summary>
    private async Task<IReadOnlyList<VolatilityReading>> ReadDayAsync(
        string symbol, IReadOnlyList<DateOnly> listed, DateOnly day, CancellationToken ct)
    {
        // Thirty is the target in calendar days; an empty result means no listed expiry brackets
        // it, and the day is left out.
        var expiries = HistoryExpiry.BracketingTarget(listed, day, 30);
        if (expiries.Count == 0)
        {
            return [];
        }

        var chains = new List<IReadOnlyDictionary<DateTimeOffset, IReadOnlyList<VixStrikeQuotes>>>();
        foreach (var expiry in expiries)
        {
            var body = await FeedBodies.OrEmptyAsync(
                () => _client.GetHourlyGreeksAsync(symbol, expiry, day, ct));
            // An empty body for either expiry drops the whole day, so the day reads as a gap and
            // never yields a one-term reading from half a bracket.
            if (body.Length == 0)
            {
                return [];
            }

            var sink = new HourlyQuoteSink();
            GreeksWire.Read(body, sink);
            chains.Add(sink.ByBar());
        }

        var readings = new List<VolatilityReading>();
        // Only bars stamped in the first expiry's chain are walked; a bar present only in the
        // second chain is never read.
        foreach (var bar in chains[0].Keys)
        {
            var time = TimeOnly.FromDateTime(bar.DateTime);
            // The comparison is on the bar's own clock time without conversion, so the window
            // holds only when the feed stamps bars in ET; both ends are inclusive, so 10:30 and
            // 15:30 are read.
            if (time < FirstReadingEt || time > LastReadingEt)
            {
                continue;
            }

            if (ReadBar(chains, expiries, day, bar, time) is { } value)
            {
                readings.Add(new VolatilityReading(VolatilityIndex.Vix, bar, value, VolatilityOrigin.Rebuilt));
            }
        }

        return readings;
    }

    /// <summary>
    /// Turns one bar's strips into the percentage, or reports the bar unreadable when any
    /// expiry's chain has no strip stamped at that bar.
    /// </summary>
    private static decimal? ReadBar(
        List<IReadOnlyDictionary<DateTimeOffset, IReadOnlyList<VixStrikeQuotes>>> chains,
        IReadOnlyList<DateOnly> expiries, DateOnly day, DateTimeOffset bar, TimeOnly at)
    {
        var terms = new List<VixTerm>(expiries.Count);
        for (var i = 0; i < expiries.Count; ++i)
        {
            // One missing strip drops the whole bar rather than pricing it from the other expiry
            // alone, so every reading always uses the same terms the day's bracket chose.
            if (!chains[i].TryGetValue(bar, out var strip))
            {
                return null;
            }

            terms.Add(new VixTerm(strip, MinutesToSettlement(day, at, expiries[i]), AnnualRate));
        }

        return terms.Count == 2
            ? CboeVixCalculator.FromTerms(terms[0], terms[1])
            // A single expiry is priced at its own variance.
            : CboeVixCalculator.FromSingleTerm(terms[0]);
    }

    /// <summary>
    /// The minutes between the priced moment and the expiration's settlement at
    /// <see cref="SettlementTime"/>: whole days between the dates plus the time left in the day.
    /// </summary>
    internal static double MinutesToSettlement(DateOnly day, TimeOnly at, DateOnly expiry)
        => ((expiry.DayNumber - day.DayNumber) * 1440d) + (SettlementTime - at).TotalMinutes;
}
