using System.Globalization;
using System.Net.Http;
using ElsaLor.Options;

namespace ElsaLor.Data.ExtendedFeed;

public interface IFeedHttpClient
{
    Task<byte[]> GetGreeksAsync(string symbol, DateOnly expiration, DateOnly date, int? strikeMinMilli, int? strikeMaxMilli, Right? right, CancellationToken ct);
    Task<byte[]> GetHourlyGreeksAsync(string symbol, DateOnly expiration, DateOnly date, CancellationToken ct);
    Task<byte[]> GetStrikeGreeksAsync(string symbol, DateOnly expiration, DateOnly date, decimal strike, Right right, CancellationToken ct);
    Task<IReadOnlyList<FeedOpenInterestRow>> GetOpenInterestAsync(string symbol, DateOnly date, CancellationToken ct);
    Task<IReadOnlyList<DateOnly>> GetExpirationsAsync(string symbol, CancellationToken ct);
    Task<IReadOnlyList<decimal>> GetStrikesAsync(string symbol, DateOnly expiration, CancellationToken ct);

    /// <summary>The earliest date the market-data service has quote data for an expiration, or null.</summary>
    Task<DateOnly?> GetFirstQuoteDateAsync(string symbol, DateOnly expiration, CancellationToken ct);

    /// <summary>
    /// True once the service has answered a request with the header saying it promotes warming requests.
    /// </summary>
    bool PromotesWarming => false;

    /// <summary>
    /// Asks the service, with the warming priority header, for one strike's minute greeks on a day and
    /// returns once the response headers arrive. The default does nothing and returns at once.
    /// </summary>
    Task PrefetchGreeksAsync(string symbol, DateOnly expiration, DateOnly date, int strikeMilli, CancellationToken ct) => Task.CompletedTask;
}

/// <summary>Thin HTTP client over the market-data service's historical endpoints.</summary>
public sealed class FeedHttpClient : IFeedHttpClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _gate;
    private readonly IReadOnlyList<TimeSpan> _retryDelays;
    private readonly IReadOnlyList<TimeSpan> _unreadableRowRetryDelays;
    private readonly Core.Strategies.IStrategyLogger _log;
    private volatile bool _promotesWarming;

    public FeedHttpClient(HttpClient http, FeedOptions options, Core.Strategies.IStrategyLogger? log = null)
    {
        _http = http;
        _http.BaseAddress = options.BaseUrl;
        // The start count and the maximum are both MaxConcurrency, so no more than that many
        // requests go through GetOnceAsync at once. A value below 1 makes the constructor throw.
        _gate = new SemaphoreSlim(options.MaxConcurrency, options.MaxConcurrency);
        _retryDelays = options.RetryDelays;
        _unreadableRowRetryDelays = options.UnreadableRowRetryDelays;
        _log = log ?? Core.Strategies.NullStrategyLogger.Instance;
    }

    /// <summary>
    /// Three decimals in the invariant culture, so a strike always has a period and trailing zeros.
    /// For example, 4512.5 is sent as 4512.500.
    /// </summary>
    private const string StrikeFormat = "0.000";

    public Task<byte[]> GetGreeksAsync(string symbol, DateOnly expiration, DateOnly date, int? strikeMinMilli, int? strikeMaxMilli, Right? right, CancellationToken ct)
    {
        var url = $"v3/option/history/greeks/first_order?symbol={symbol}&expiration={D(expiration)}&date={D(date)}&interval=1m";
        // The strike range is sent only when both bounds are given; a single bound is dropped.
        // Bounds are in thousandths, so 4512500 is sent as 4512.500.
        if (strikeMinMilli is { } lo && strikeMaxMilli is { } hi)
            url += $"&strike_min={(lo / 1000m).ToString(StrikeFormat, CultureInfo.InvariantCulture)}&strike_max={(hi / 1000m).ToString(StrikeFormat, CultureInfo.InvariantCulture)}";
        if (right is { } r)
            url += $"&right={(r == Right.Call ? "CALL" : "PUT")}";
        return GetBytesAsync(url, Chain(symbol, expiration, date), ct);
    }

    public Task<byte[]> GetHourlyGreeksAsync(string symbol, DateOnly expiration, DateOnly date, CancellationToken ct) =>
        GetBytesAsync($"v3/option/history/greeks/first_order?symbol={symbol}&expiration={D(expiration)}&date={D(date)}&interval=1h", Chain(symbol, expiration, date), ct);

    public Task<byte[]> GetStrikeGreeksAsync(string symbol, DateOnly expiration, DateOnly date, decimal strike, Right right, CancellationToken ct) =>
        GetBytesAsync($"v3/option/history/greeks/first_order?symbol={symbol}&expiration={D(expiration)}&date={D(date)}&interval=1m" +
                      $"&strike={strike.ToString(StrikeFormat, CultureInfo.InvariantCulture)}&right={(right == Right.Call ? "CALL" : "PUT")}",
            $"the {symbol} {Iso(expiration)} {strike.ToString("0.##", CultureInfo.InvariantCulture)} {(right == Right.Call ? "call" : "put")}, on {Iso(date)}", ct);

    public async Task<IReadOnlyList<FeedOpenInterestRow>> GetOpenInterestAsync(string symbol, DateOnly date, CancellationToken ct)
    {
        var bytes = await GetBytesAsync($"v3/option/history/open_interest?symbol={symbol}&expiration=*&date={D(date)}",
            $"open interest for {symbol} options on {Iso(date)}", ct);
        using var reader = new StreamReader(new MemoryStream(bytes));
        return FeedCsv.ParseOpenInterest(reader).ToList();
    }

    public async Task<IReadOnlyList<DateOnly>> GetExpirationsAsync(string symbol, CancellationToken ct)
    {
        var bytes = await GetBytesAsync($"v3/option/list/expirations?symbol={symbol}", $"the list of {symbol} expiries", ct);
        using var reader = new StreamReader(new MemoryStream(bytes));
        return FeedCsv.ParseExpirations(reader).ToList();
    }

    public async Task<IReadOnlyList<decimal>> GetStrikesAsync(string symbol, DateOnly expiration, CancellationToken ct)
    {
        var bytes = await GetBytesAsync($"v3/option/list/strikes?symbol={symbol}&expiration={D(expiration)}",
            $"the list of {symbol} strikes expiring {Iso(expiration)}", ct);
        using var reader = new StreamReader(new MemoryStream(bytes));
        // Sorted ascending here, whatever order the service answers in.
        return FeedCsv.ParseStrikes(reader).OrderBy(s => s).ToList();
    }

    public async Task<DateOnly?> GetFirstQuoteDateAsync(string symbol, DateOnly expiration, CancellationToken ct)
    {
        var bytes = await GetBytesAsync($"v3/option/list/dates/quote?symbol={symbol}&expiration={D(expiration)}",
            $"the trading days of {symbol} options expiring {Iso(expiration)}", ct,
            header: ("X-ElsaLor-Reads", "first-date"));
        using var reader = new StreamReader(new MemoryStream(bytes));
        var dates = FeedCsv.ParseDates(reader).ToList();
        // The earliest date is taken rather than the first row, so row order does not matter. An
        // empty answer gives null.
        return dates.Count == 0 ? null : dates.Min();
    }

    public bool PromotesWarming => _promotesWarming;

    public async Task PrefetchGreeksAsync(string symbol, DateOnly expiration, DateOnly date, int strikeMilli, CancellationToken ct)
    {
        // The same minute-greeks request for one strike's calls on the day, sent with the warming priority.
        var strike = (strikeMilli / 1000m).ToString(StrikeFormat, CultureInfo.InvariantCulture);
        // This request bypasses the gate and the retry loop. It does not count against
        // MaxConcurrency, a failure reaches the caller, and the status is not checked.
        using var request = new HttpRequestMessage(HttpMethod.Get,
            $"v3/option/history/greeks/first_order?symbol={symbol}&expiration={D(expiration)}&date={D(date)}&interval=1m" +
            $"&strike_min={strike}&strike_max={strike}&right=CALL");
        request.Headers.Add("X-ElsaLor-Priority", "warming");

        // ResponseHeadersRead returns once the headers arrive. The body is never read and is
        // released when the response is disposed.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        NotePromotion(response);
    }

    /// <summary>
    /// Retries a request the service failed transiently (a 500, 502, 503 or 504) or the run never reached
    /// (the request itself failed), once per step of <see cref="FeedOptions.RetryDelays"/>.
    ///
    /// A 400 from a stored record the service could not read is retried once per step of
    /// <see cref="FeedOptions.UnreadableRowRetryDelays"/> and then thrown. Any other failure is thrown at once.
    /// </summary>
    private async Task<byte[]> GetBytesAsync(string url, string request, CancellationToken ct, (string Name, string Value)? header = null)
    {
        // One counter serves both schedules, so retries of one kind use up steps of the other.
        // After three transient retries, an unreadable row starts at its fourth wait. A list of n
        // waits allows at most n + 1 attempts, and an empty list means no retry.
        for (var attempt = 0; ; attempt++)
        {
            // Any other FeedException propagates unchanged, and so does a request failure after
            // the last step. Cancelling during a wait throws OperationCanceledException.
            try { return await GetOnceAsync(url, request, header, ct); }
            catch (FeedException ex) when (ex.IsUnreadableRow)
            {
                // A 400 is never transient, so once this list is used up the exception leaves the
                // method.
                if (attempt >= _unreadableRowRetryDelays.Count)
                {
                    _log.Warn($"The market data service could not read its own stored data for {request} (HTTP 400), so the run goes on without that data.");
                    throw;
                }
                await Task.Delay(AnnounceRetry($"The market data service could not return {request} (HTTP {ex.StatusCode})", _unreadableRowRetryDelays, attempt), ct);
            }
            catch (FeedException ex) when (attempt < _retryDelays.Count && IsTransient(ex.StatusCode))
                { await Task.Delay(AnnounceRetry($"The market data service could not return {request} (HTTP {ex.StatusCode})", _retryDelays, attempt), ct); }
            catch (HttpRequestException) when (attempt < _retryDelays.Count)
                { await Task.Delay(AnnounceRetry($"The market data service could not be reached for {request}", _retryDelays, attempt), ct); }
        }
    }

    /// <summary>
    /// A 500, 502, 503 or 504 is a failure on the service side that may pass; any other status is an
    /// answer that asking again repeats.
    /// </summary>
    private static bool IsTransient(int statusCode) =>
        statusCode is 500 or 502 or 503 or 504;

    /// <summary>
    /// Says a fetch failed and announces how long the retry waits first, so the delay does not read as a stall.
    /// </summary>
    private TimeSpan AnnounceRetry(string what, IReadOnlyList<TimeSpan> schedule, int attempt)
    {
        // The callers' filters keep attempt below schedule.Count, so this index is always in
        // range.
        var wait = schedule[attempt];
        _log.Warn(FormattableString.Invariant($"{what}. Asking again in {wait.TotalSeconds:0} s (retry {attempt + 1} of {schedule.Count})."));
        return wait;
    }

    private async Task<byte[]> GetOnceAsync(string url, string request, (string Name, string Value)? header, CancellationToken ct)
    {
        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take. The slot is held through reading the body and is freed between retries, so a retry
        // that is waiting holds none.
        await _gate.WaitAsync(ct);
        try
        {
            using var message = new HttpRequestMessage(HttpMethod.Get, url);
            if (header is { } h)
                message.Headers.Add(h.Name, h.Value);
            using var response = await _http.SendAsync(message, ct);
            NotePromotion(response);
            if (!response.IsSuccessStatusCode)
            {
                // The body is read so FeedException can tell an unreadable stored record apart
                // from other 400s.
                var body = await response.Content.ReadAsStringAsync(ct);
                throw new FeedException((int)response.StatusCode, url, body, request);
            }
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Notes the first response carrying the header that says the service promotes warming requests.
    /// </summary>
    private void NotePromotion(HttpResponseMessage response)
    {
        // The flag only ever turns on. Because it is volatile, other threads can read it without a
        // lock, and once it is set the header is not searched again.
        if (!_promotesWarming && response.Headers.Contains("X-ElsaLor-Promotes-Warming"))
            _promotesWarming = true;
    }

    /// <summary>
    /// The form the query strings carry, with no separators.
    /// </summary>
    private static string D(DateOnly d) => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>Names what a chain request covers: its symbol, its expiration and the date.</summary>
    private static string Chain(string symbol, DateOnly expiration, DateOnly date) => $"{symbol} options expiring {Iso(expiration)}, on {Iso(date)}";

    private static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the gate created here is disposed; the HttpClient is passed in and is left open.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}

/// <summary>
/// A request to the service that did not produce data: the plan refused it, the service could not return
/// it, or the day holds no data.
/// </summary>
public sealed class FeedException(int statusCode, string url, string body, string request) : Exception(Describe(statusCode, request))
{
    public int StatusCode { get; } = statusCode;
    public string Url { get; } = url;
    /// <summary>
    /// Trimmed so the prefix check in IsUnreadableRow ignores leading whitespace.
    /// </summary>
    public string Body { get; } = body.Trim();

    /// <summary>
    /// What the request was for, in words a run's log can show.
    /// </summary>
    public string Request { get; } = request;

    /// <summary>
    /// A 472 is no data for the request; a 400 from a stored record the service could not read
    /// (see <see cref="IsUnreadableRow"/>) counts as no data too.
    /// </summary>
    public bool IsNoData => StatusCode == 472 || IsUnreadableRow;

    /// <summary>
    /// True for a 400 whose body says the service could not read a stored record.
    /// </summary>
    public bool IsUnreadableRow => StatusCode == 400 && Body.StartsWith(UnreadableRecordBody, StringComparison.Ordinal);

    private const string UnreadableRecordBody = "Wrong number of data fields";

    public string Detail => $"{Message} Request: {Url}. Response: {Body}";

    /// <summary>
    /// What a failure means to the person running the strategy, in the strategy's own terms.
    /// The path and query travel in <see cref="Url"/> and the service's own words in <see cref="Body"/>.
    /// </summary>
    private static string Describe(int statusCode, string request) => statusCode switch
    {
        403 => $"The market data service refused the request for {request} (HTTP 403). That is a subscription limit on our side, not a problem with the strategy.",
        472 => $"The market data service holds no data for {request} (HTTP 472).",
        _ => $"The market data service could not return {request} (HTTP {statusCode}).",
    };
}
