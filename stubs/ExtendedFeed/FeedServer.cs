// Part of the stand-in for the market-data vendor's feed server (see Program.cs).
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;

namespace ExtendedFeed;

/// <summary>
/// The feed's HTTP endpoints over <see cref="SyntheticMarket"/>: plain GETs answered in UTF-8 CSV
/// with a header line, and 472 for whatever the market holds no data for.
/// </summary>
public sealed class FeedServer : IDisposable
{
    /// <summary>The status the feed answers when it holds no data for a request.</summary>
    public const int NoData = 472;

    /// <summary>The greeks CSV header, the one ElsaLor.Data.ExtendedFeed's GreeksWire reads.</summary>
    public const string GreeksHeader = "timestamp,strike,right,bid,ask,delta,theta,vega,rho,iv,underlying_price";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    readonly HttpListener _listener = new();

    public FeedServer(int port)
    {
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
    }

    public string Url { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Serve(context));
            }
        });
    }

    void Serve(HttpListenerContext context)
    {
        int status;
        string body;
        try { (status, body) = Answer(context.Request); }
        catch (FormatException e) { (status, body) = (400, e.Message); }
        var bytes = Encoding.UTF8.GetBytes(body);
        try
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/csv; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
        catch (HttpListenerException) { } // the client went away
    }

    static (int Status, string Body) Answer(HttpListenerRequest request)
    {
        var q = request.QueryString;
        var path = request.Url!.AbsolutePath;
        if (path == "/v3/option/list/expirations")
            return SyntheticMarket.Expirations(Text(q, "symbol")) is { } all
                ? Csv("expiration", all.Select(Iso)) : (NoData, "No such symbol.");

        if (path == "/v3/option/history/open_interest")
            return OpenInterest(Text(q, "symbol"), Text(q, "expiration"), Date(q, "date"));

        if (path is not ("/v3/option/list/strikes" or "/v3/option/list/dates/quote" or "/v3/option/history/greeks/first_order"))
            return (404, "No such endpoint.");
        var series = SyntheticMarket.Series(Text(q, "symbol"), Date(q, "expiration"));
        if (series is null)
            return (NoData, "No such symbol or expiration.");
        if (path == "/v3/option/list/strikes")
            return Csv("strike", series.Strikes.Select(s => s.ToString(Inv)));
        if (path == "/v3/option/list/dates/quote")
            return Csv("date", series.QuoteDates().Select(Iso));
        return Greeks(series, q);
    }

    /// <summary>One expiry's greeks on a day, every bar of the interval, filtered as the query asks.</summary>
    static (int, string) Greeks(SyntheticMarket.Expiry series, NameValueCollection q)
    {
        var date = Date(q, "date");
        var bars = Text(q, "interval") switch
        {
            "1m" => SyntheticMarket.MinuteBars,
            "1h" => SyntheticMarket.HourlyBars,
            var other => throw new FormatException($"Unknown interval '{other}'."),
        };
        if (!series.QuotedOn(date))
            return (NoData, "No quotes on that date.");

        IEnumerable<decimal> strikes = series.Strikes;
        if (q["strike"] is not null)
            strikes = strikes.Where(s => s == Strike(q, "strike"));
        if (q["strike_min"] is not null && q["strike_max"] is not null)
            strikes = strikes.Where(s => s >= Strike(q, "strike_min") && s <= Strike(q, "strike_max"));
        var rights = q["right"] switch
        {
            null => new[] { 'C', 'P' },
            "CALL" => ['C'],
            "PUT" => ['P'],
            var other => throw new FormatException($"Unknown right '{other}'."),
        };
        var chosen = strikes.ToList();
        if (chosen.Count == 0)
            return (NoData, "No such strike.");

        var csv = new StringBuilder(GreeksHeader).Append('\n');
        foreach (var minute in bars)
        {
            var stamp = date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute);
            var spot = series.Spot(date, minute);
            foreach (var strike in chosen)
                foreach (var right in rights)
                {
                    var g = series.Price(date, minute, spot, strike, right);
                    csv.Append(Inv, $"{stamp:yyyy-MM-dd'T'HH:mm:ss.fff},{strike},{right},{g.Bid:0.00},{g.Ask:0.00},")
                       .Append(Inv, $"{g.Delta:0.0000},{g.Theta:0.0000},{g.Vega:0.0000},{g.Rho:0.0000},{g.Iv:0.0000},{spot:0.00}\n");
                }
        }
        return (200, csv.ToString());
    }

    /// <summary>Open interest for every contract quoted on the date (or of one expiry), stamped before the open.</summary>
    static (int, string) OpenInterest(string symbol, string expiration, DateOnly date)
    {
        var expiries = expiration == "*"
            ? SyntheticMarket.Expirations(symbol) ?? []
            : [DateOnly.ParseExact(expiration, "yyyyMMdd", Inv)];
        var live = expiries.Select(e => SyntheticMarket.Series(symbol, e)).Where(s => s is not null && s.QuotedOn(date)).ToList();
        if (live.Count == 0)
            return (NoData, "No open interest on that date.");
        var csv = new StringBuilder("expiration,strike,right,open_interest,timestamp\n");
        foreach (var series in live)
            foreach (var strike in series!.Strikes)
                foreach (var right in "CP")
                    csv.Append(Inv, $"{Iso(series.Expiration)},{strike},{right},{series.OpenInterest(date, strike, right)},{date:yyyy-MM-dd}T06:30:00.000\n");
        return (200, csv.ToString());
    }

    static (int, string) Csv(string column, IEnumerable<string> values) =>
        (200, string.Join('\n', values.Prepend(column)) + "\n");

    static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", Inv);

    static string Text(NameValueCollection q, string name) =>
        q[name] ?? throw new FormatException($"Missing parameter '{name}'.");

    static DateOnly Date(NameValueCollection q, string name) =>
        DateOnly.TryParseExact(Text(q, name), "yyyyMMdd", Inv, DateTimeStyles.None, out var d) ? d
            : throw new FormatException($"Parameter '{name}' is not yyyyMMdd.");

    static decimal Strike(NameValueCollection q, string name) =>
        decimal.TryParse(Text(q, name), NumberStyles.Float, Inv, out var s) ? s
            : throw new FormatException($"Parameter '{name}' is not a number.");

    public void Dispose() => _listener.Close();
}
