// Part of the stand-in for the Interactive Brokers gateway (see Program.cs).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ElsaLor.Ibkr.Wire;

namespace TwsGateway;

/// <summary>
/// The gateway: accepts API sessions on loopback, runs the handshake, answers each request and
/// streams every subscribed market-data line twice a second. Orders, the account and its P&amp;L
/// live in the other half of this class (Orders.cs). All state is guarded by one lock.
/// </summary>
public sealed partial class GatewayServer : IDisposable
{
    const int ServerVersion = 200;
    const string NoDefinition = "No security definition has been found for the request";

    readonly TcpListener _listener;
    readonly Timer _timer;
    readonly object _gate = new();
    readonly List<Session> _sessions = [];
    int _beats;

    public GatewayServer(int port, string account = "DU0000001")
    {
        // Only loopback connections are accepted; IB's gateway can also be set to accept API
        // clients from other trusted addresses.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _account = account;
        _timer = new Timer(_ => Beat(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
        _timer.Change(500, 500);
    }

    public void Dispose()
    {
        _timer.Dispose();
        _listener.Stop();
        lock (_gate)
            foreach (var s in _sessions.ToList()) s.Close();
    }

    async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(new Session(tcp));
        }
    }

    /// <summary>The handshake (version range in, server version and time out, then START_API), then requests until the client leaves.</summary>
    async Task ServeAsync(Session s)
    {
        try
        {
            var prefix = new byte[4];
            await s.Stream.ReadExactlyAsync(prefix);
            if (Encoding.ASCII.GetString(prefix) != TwsProtocol.ApiPrefix) return;
            var range = Encoding.ASCII.GetString(await ReadFrameAsync(s.Stream) ?? []);
            var max = int.Parse(range[(range.IndexOf("..", StringComparison.Ordinal) + 2)..], CultureInfo.InvariantCulture);
            s.Send(Math.Min(ServerVersion, max), DateTime.UtcNow.ToString("yyyyMMdd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));

            var start = new TwsFieldReader(await ReadFrameAsync(s.Stream) ?? []);
            if (start.ReadInt() != 71) return;
            start.ReadInt();
            s.ClientId = start.ReadInt();
            lock (_gate)
            {
                if (_sessions.Any(o => o.ClientId == s.ClientId))
                {
                    Error(s, -1, 326, "Unable to connect as the client id is already in use. Retry with a unique client id.");
                    return;
                }
                _sessions.Add(s);
                s.Send(9, 1, _nextOrderId);
                s.Send(15, 1, _account);
                Error(s, -1, 2104, "Market data farm connection is OK:usopt");
                Error(s, -1, 2106, "HMDS data farm connection is OK:ushmds");
                Error(s, -1, 2158, "Sec-def data farm connection is OK:secdefil");
            }
            while (await ReadFrameAsync(s.Stream) is { } payload)
                lock (_gate) Handle(s, new TwsFieldReader(payload));
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException or EndOfStreamException) { }
        finally
        {
            lock (_gate) _sessions.Remove(s);
            s.Close();
        }
    }

    static async Task<byte[]?> ReadFrameAsync(Stream stream)
    {
        var header = new byte[4];
        try { await stream.ReadExactlyAsync(header); }
        catch (EndOfStreamException) { return null; }
        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(payload);
        return payload;
    }

    void Handle(Session s, TwsFieldReader r)
    {
        var now = DateTimeOffset.UtcNow;
        // Message ids not listed here, such as requests for open orders or executions, are read
        // and dropped with no reply, whereas IB's gateway answers them.
        switch (r.ReadInt())
        {
            case 59: r.ReadInt(); s.DataType = r.ReadInt(); break;
            case 9: ContractDetails(s, r, now); break;
            case 78: OptionParameters(s, r, now); break;
            case 91: MarketRule(s, r.ReadInt()); break;
            case 1: MarketData(s, r, now); break;
            case 2: r.ReadInt(); s.Lines.Remove(r.ReadInt()); break;
            case 20: History(s, r, now); break;
            case 3: PlaceOrder(s, r, now); break;
            case 4: CancelOrder(r.ReadInt()); break;
            case 61: Positions(s, now); break;
            case 62: r.ReadInt(); AccountSummary(s, r.ReadInt(), now); break;
            case 92: var pnlId = r.ReadInt(); s.PnlLines[pnlId] = r.ReadString(); break;
            case 93: s.PnlLines.Remove(r.ReadInt()); break;
        }
    }

    /// <summary>The contract fields every contract request starts with, conId through trading class.</summary>
    static (int ConId, string Symbol, string SecType, string Expiry, double Strike, string Right, string TradingClass)
        ReadContract(TwsFieldReader r)
    {
        var c = (r.ReadInt(), r.ReadString(), r.ReadString(), r.ReadString(), r.ReadDouble(), r.ReadString(), "");
        r.ReadString(); r.ReadString(); r.ReadString(); r.ReadString(); r.ReadString(); // multiplier, exchange, primaryExch, currency, localSymbol
        return c with { Item7 = r.ReadString() };
    }

    static List<Listing> Find((int ConId, string Symbol, string SecType, string Expiry, double Strike, string Right, string TradingClass) c,
        DateTimeOffset now) =>
        Market.Find(c.ConId, c.Symbol, c.SecType, c.Expiry, c.Strike, c.Right, c.TradingClass, Market.Today(now));

    static void Error(Session s, int id, int code, string message) =>
        s.Send(4, id, code, message, "", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    // ---- reference data ----

    static void ContractDetails(Session s, TwsFieldReader r, DateTimeOffset now)
    {
        r.ReadInt();
        var reqId = r.ReadInt();
        var found = Find(ReadContract(r), now);
        if (found.Count == 0)
        {
            Error(s, reqId, 200, NoDefinition);
            return;
        }
        foreach (var l in found)
        {
            var under = Market.Underlying(l.Product);
            var (exchanges, rules) = l.IsOption ? ("SMART,CBOE", "110,110") : (l.Exchange, $"{l.MarketRule}");
            s.Send(10, reqId, l.Symbol, l.SecType, l.Expiry, l.Expiry, l.Strike, l.Right, l.Exchange, "USD", l.LocalSymbol,
                l.TradingClass, l.TradingClass, l.ConId, l.IsOption ? 0.05 : 0.01, l.Multiplier, "LMT,MKT,STP,STP LMT",
                exchanges, 1, l.IsOption ? under.ConId : 0, l.Symbol, l.Product.Exchange, "", "", "", "", "US/Eastern",
                "", "", "", 0, 0, 1, l.IsOption ? l.Symbol : "", l.IsOption ? l.Product.SecType : "", rules);
        }
        s.Send(52, 1, reqId);
    }

    static void OptionParameters(Session s, TwsFieldReader r, DateTimeOffset now)
    {
        var reqId = r.ReadInt();
        var product = Market.ProductOf(r.ReadString());
        if (product is null)
        {
            Error(s, reqId, 200, NoDefinition);
            return;
        }
        var today = Market.Today(now);
        var strikes = Market.Strikes(product, today).Cast<object>().ToList();
        foreach (var (cls, daily) in product.Classes)
        {
            var expiries = Market.Expiries(daily, today).Select(d => (object)d.ToString("yyyyMMdd")).ToList();
            s.Send([75, reqId, "SMART", Market.Underlying(product).ConId, cls, "100", expiries.Count, .. expiries, strikes.Count, .. strikes]);
        }
        s.Send(76, reqId);
    }

    /// <summary>Options tick 0.05 below 3.00 and 0.10 from there; shares and indices a cent.</summary>
    static void MarketRule(Session s, int ruleId)
    {
        if (ruleId == Market.OptionRule) s.Send(93, ruleId, 2, 0, 0.05, 3, 0.10);
        else s.Send(93, ruleId, 1, 0, 0.01);
    }

    // ---- market data ----

    static void MarketData(Session s, TwsFieldReader r, DateTimeOffset now)
    {
        r.ReadInt();
        var reqId = r.ReadInt();
        var contract = ReadContract(r);
        // Combination (BAG) contracts always get error 200 here, although IB's gateway streams
        // market data for combos.
        if (contract.SecType == "BAG" || Find(contract, now) is not [var listing])
        {
            Error(s, reqId, 200, NoDefinition);
            return;
        }
        if (r.ReadBool()) { r.ReadInt(); r.ReadDouble(); r.ReadDouble(); }
        var openInterest = r.ReadString().Split(',').Contains("101");
        s.Send(58, 1, reqId, s.DataType);
        s.Lines[reqId] = (listing, openInterest);
        Stream(s, reqId, listing, openInterest, now);
    }

    /// <summary>
    /// One line's current cells: an option's bid and ask with sizes, its model greeks and (when asked)
    /// open interest; an index's last and the day's open, high, low and prior close; a share's bid and
    /// ask as well. Delayed data (types 3 and 4) uses the delayed tick types.
    /// </summary>
    static void Stream(Session s, int reqId, Listing l, bool openInterest, DateTimeOffset now)
    {
        var delayed = s.DataType >= 3;
        void Price(int live, int late, double price, int size) => s.Send(1, 3, reqId, delayed ? late : live, price, size, 0);
        if (l.IsOption)
        {
            var q = Market.Quote(l, now);
            Price(1, 66, q.Bid, 10);
            Price(2, 67, q.Ask, 10);
            s.Send(21, reqId, delayed ? 83 : 13, 0, q.Vol, q.Delta, q.Model, 0, q.Gamma, q.Vega, q.Theta, q.Spot);
            if (openInterest) s.Send(2, 6, reqId, l.Right == "C" ? 27 : 28, 100 + l.ConId % 5000);
            return;
        }
        var spot = Math.Round(Market.Spot(l.Product, now), 2);
        if (l.SecType == "STK")
        {
            Price(1, 66, spot - 0.01, 100);
            Price(2, 67, spot + 0.01, 100);
        }
        Price(4, 68, spot, 0);
        var today = Market.Today(now);
        var previous = today.AddDays(-1);
        while (!Market.IsWeekday(previous)) previous = previous.AddDays(-1);
        Price(9, 75, Math.Round(Market.Spot(l.Product, Market.SessionClose(previous)), 2), 0);
        if (!Market.IsWeekday(today) || now < Market.SessionOpen(today)) return;
        var day = Market.Day(l.Product, today, now, Market.Spot);
        Price(14, 76, Math.Round(day.Open, 2), 0);
        Price(6, 72, Math.Round(day.High, 2), 0);
        Price(7, 73, Math.Round(day.Low, 2), 0);
    }

    /// <summary>Twice a second: every line's cells, then the resting orders; once a second the P&amp;L.</summary>
    void Beat()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var s in _sessions)
                foreach (var (reqId, (listing, openInterest)) in s.Lines)
                    Stream(s, reqId, listing, openInterest, now);
            WorkOrders(now);
            if (++_beats % 2 == 0) SendPnl(now);
        }
    }

    // ---- history ----

    /// <summary>
    /// Daily bars ("1 day") over a duration of days or years, and minute bars ("1 min") over the last
    /// sessions, from the same path the quotes use; implied volatility bars carry the at-the-money
    /// volatility. Only finished minutes are served.
    /// </summary>
    static void History(Session s, TwsFieldReader r, DateTimeOffset now)
    {
        var reqId = r.ReadInt();
        var contract = ReadContract(r);
        r.ReadBool();
        // The end date and time is read and dropped, so every request ends at now; IB's gateway
        // ends the bars at the time given when one is sent.
        r.ReadString();
        var barSize = r.ReadString();
        var duration = r.ReadString().Split(' ');
        // The regular-hours flag is ignored and only minutes from SessionOpen to SessionClose are
        // served, while IB's gateway with the flag cleared also returns bars outside regular
        // hours.
        r.ReadBool();
        var whatToShow = r.ReadString();
        var formatDate = r.ReadInt();
        if (Market.ProductOf(contract.Symbol) is not { } p)
        {
            Error(s, reqId, 200, NoDefinition);
            return;
        }
        Func<Product, DateTimeOffset, double> value = whatToShow == "OPTION_IMPLIED_VOLATILITY" ? Market.AtmVol : Market.Spot;
        var count = int.Parse(duration[0], CultureInfo.InvariantCulture);
        var today = Market.Today(now);
        var sessions = Enumerable.Range(0, 3700).Select(i => today.AddDays(-i))
            .Where(d => Market.IsWeekday(d) && Market.SessionOpen(d) <= now);
        var bars = new List<object>();
        if (barSize == "1 day")
        {
            // Any duration unit other than Y counts as days: "2 W" gives count 2 and first = today
            // minus 1, so only today's and yesterday's sessions, whereas IB's gateway also reads
            // seconds, weeks and months.
            var first = today.AddDays(1 - count * (duration[1] == "Y" ? 365 : 1));
            foreach (var d in sessions.TakeWhile(d => d >= first).Reverse())
            {
                var (o, h, l, c) = Market.Day(p, d, now, value);
                bars.AddRange([d.ToString("yyyyMMdd"), o, h, l, c, 0, c, 0]);
            }
        }
        else if (barSize == "1 min")
        {
            // For minute bars the number counts sessions back from today whatever the unit, so "1
            // D" and "1 W" both give one session.
            foreach (var d in sessions.Take(count).Reverse())
                for (var t = Market.SessionOpen(d); t < Market.SessionClose(d) && t.AddMinutes(1) <= now; t = t.AddMinutes(1))
                {
                    double o = value(p, t), c = value(p, t.AddSeconds(59));
                    bars.AddRange([formatDate == 2 ? t.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture) : t.ToString("yyyyMMdd HH:mm:ss"),
                        o, Math.Max(o, c), Math.Min(o, c), c, 0, c, 0]);
                }
        }
        else
        {
            // Only "1 day" and "1 min" bars are served; every other bar size IB offers, such as "5
            // mins" or "1 hour", gets error 162 here.
            Error(s, reqId, 162, "Historical Market Data Service error message:bar size not served");
            return;
        }
        s.Send([17, reqId, bars.Count / 8, .. bars]);
        s.Send(108, reqId, "", now.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    /// <summary>One API client: its socket, client id, market-data type, lines and P&amp;L subscriptions.</summary>
    sealed class Session(TcpClient tcp)
    {
        public NetworkStream Stream { get; } = tcp.GetStream();
        public int ClientId { get; set; } = -1;
        public int DataType { get; set; } = 1;
        public Dictionary<int, (Listing Listing, bool OpenInterest)> Lines { get; } = [];
        public Dictionary<int, string> PnlLines { get; } = [];

        /// <summary>Writes one message; a client that has gone is closed and left to its reader.</summary>
        public void Send(params object?[] fields)
        {
            var w = new TwsFieldWriter();
            foreach (var f in fields)
                w.WriteString(f switch
                {
                    double d => d == double.MaxValue ? "" : d.ToString(CultureInfo.InvariantCulture),
                    bool b => b ? "1" : "0",
                    IFormattable n => n.ToString(null, CultureInfo.InvariantCulture),
                    _ => f?.ToString(),
                });
            try { Stream.Write(w.ToFrame()); }
            catch (Exception e) when (e is IOException or ObjectDisposedException) { Close(); }
        }

        public void Close() => tcp.Dispose();
    }
}
