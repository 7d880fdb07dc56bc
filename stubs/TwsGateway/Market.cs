// Part of the stand-in for the Interactive Brokers gateway (see Program.cs).
namespace TwsGateway;

/// <summary>One contract the gateway lists: an underlying (IND/STK) or an option (OPT).</summary>
public sealed record Listing(int ConId, Product Product, string SecType, string Expiry, double Strike, string Right,
    string TradingClass)
{
    public string Symbol => Product.Symbol;
    public bool IsOption => SecType == "OPT";
    public string Multiplier => IsOption ? "100" : "";
    public double Size => IsOption ? 100 : 1;
    public string Exchange => IsOption ? "SMART" : Product.Exchange;
    public string LocalSymbol => IsOption ? $"{TradingClass,-6}{Expiry[2..]}{Right}{(long)Math.Round(Strike * 1000):D8}" : Symbol;
    public int MarketRule => IsOption ? Market.OptionRule : Market.StockRule;
}

/// <summary>An underlying: its index or share, and the option classes listed on it (daily or monthly expiries).</summary>
public sealed record Product(string Symbol, string SecType, string Exchange, int Seed, double Base, double DailyVol,
    double StrikeStep, (string Class, bool Daily)[] Classes);

/// <summary>
/// The synthetic market every answer is computed from. Each underlying's log level at a day's open
/// follows a mean-reverting walk seeded by its symbol and the date; during the New York session
/// (09:30-16:00) it moves from that open to the next day's with a small noise per minute. Options are
/// priced by Black-Scholes (no rate, no dividend) at an implied volatility taken from the VIX path and
/// skewed by strike; bid and ask sit on the tick grid around the model price.
/// </summary>
public static class Market
{
    public const int OptionRule = 110, StockRule = 26;
    static readonly TimeZoneInfo NewYork = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
    static readonly TimeSpan Open = new(9, 30, 0), Close = new(16, 0, 0);
    static readonly DateOnly Anchor = new(2020, 1, 1);

    public static readonly Product[] Products =
    [
        new("SPX", "IND", "CBOE", 1, 5900, 0.010, 5, [("SPX", false), ("SPXW", true)]),
        new("XSP", "IND", "CBOE", 2, 590, 0.010, 1, [("XSP", true)]),
        new("RUT", "IND", "RUSSELL", 3, 2200, 0.012, 5, [("RUT", false), ("RUTW", true)]),
        new("SPY", "STK", "SMART", 4, 590, 0.010, 1, [("SPY", true)]),
        new("QQQ", "STK", "SMART", 5, 500, 0.012, 1, [("QQQ", true)]),
        new("IWM", "STK", "SMART", 6, 220, 0.012, 1, [("IWM", true)]),
        new("VIX", "IND", "CBOE", 7, 16, 0.060, 0, []),
    ];

    static Product Vix => Products[^1];

    static readonly Dictionary<int, Listing> ById = [];
    static readonly Dictionary<int, double[]> Levels = [];

    public static Product? ProductOf(string? symbol) => Products.FirstOrDefault(p => p.Symbol == symbol);

    public static Listing? Listed(int conId) { lock (ById) return ById.GetValueOrDefault(conId); }

    static Listing Register(Product p, string secType, string expiry, double strike, string right, string tradingClass)
    {
        var conId = (int)(Hash(p.Seed, $"{secType}|{tradingClass}|{expiry}|{strike}|{right}") % 900_000_000) + 1000;
        lock (ById)
        {
            if (!ById.TryGetValue(conId, out var listing))
                ById[conId] = listing = new Listing(conId, p, secType, expiry, strike, right, tradingClass);
            return listing;
        }
    }

    public static Listing Underlying(Product p) => Register(p, p.SecType, "", 0, "", p.Symbol);

    // ---- calendar ----

    public static DateOnly Today(DateTimeOffset now) => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, NewYork).DateTime);

    public static bool IsWeekday(DateOnly d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    public static DateTimeOffset At(DateOnly d, TimeSpan time)
    {
        var local = d.ToDateTime(TimeOnly.FromTimeSpan(time));
        return new DateTimeOffset(local, NewYork.GetUtcOffset(local));
    }

    public static DateTimeOffset SessionOpen(DateOnly d) => At(d, Open);
    public static DateTimeOffset SessionClose(DateOnly d) => At(d, Close);

    // ---- the chain ----

    /// <summary>Weekdays over the next 60 days for a daily class; third Fridays over the next year otherwise.</summary>
    public static IEnumerable<DateOnly> Expiries(bool daily, DateOnly today) =>
        Enumerable.Range(0, daily ? 60 : 366).Select(today.AddDays)
            .Where(d => daily ? IsWeekday(d) : d.DayOfWeek == DayOfWeek.Friday && (d.Day - 1) / 7 == 2);

    /// <summary>Strikes on the product's step within 20% of the day's opening level.</summary>
    public static IEnumerable<double> Strikes(Product p, DateOnly today)
    {
        var center = Level(p, today);
        var lo = Math.Ceiling(center * 0.8 / p.StrikeStep) * p.StrikeStep;
        for (var k = lo; k <= center * 1.2; k += p.StrikeStep) yield return Math.Round(k, 3);
    }

    /// <summary>
    /// Every listing matching the fields a request gives (empty fields and a zero strike match anything).
    /// </summary>
    public static List<Listing> Find(int conId, string symbol, string secType, string expiry, double strike,
        string right, string tradingClass, DateOnly today)
    {
        if (conId > 0) return Listed(conId) is { } byId ? [byId] : [];
        var p = ProductOf(symbol) ?? Products.FirstOrDefault(x => x.Classes.Any(c => c.Class == tradingClass));
        if (p is null) return [];
        if (secType != "OPT") return secType == p.SecType ? [Underlying(p)] : [];
        var found = new List<Listing>();
        foreach (var (cls, daily) in p.Classes.Where(c => tradingClass == "" || c.Class == tradingClass))
            foreach (var e in Expiries(daily, today).Select(d => d.ToString("yyyyMMdd")).Where(e => expiry == "" || e == expiry))
                foreach (var k in Strikes(p, today).Where(k => strike == 0 || k == strike))
                    foreach (var r in new[] { "C", "P" }.Where(r => right == "" || r == right[..1]))
                        found.Add(Register(p, "OPT", e, k, r, cls));
        return found;
    }

    // ---- the path ----

    /// <summary>The level at the open of day <paramref name="d"/>: base times the walk.</summary>
    public static double Level(Product p, DateOnly d)
    {
        lock (Levels)
        {
            var n = d.DayNumber - Anchor.DayNumber;
            if (!Levels.TryGetValue(p.Seed, out var walk) || walk.Length <= n + 1)
            {
                walk = new double[n + 64];
                for (var i = 1; i < walk.Length; i++) walk[i] = 0.97 * walk[i - 1] + p.DailyVol * Normal(p.Seed, i);
                Levels[p.Seed] = walk;
            }
            return p.Base * Math.Exp(walk[Math.Max(0, n)]);
        }
    }

    /// <summary>The level at <paramref name="t"/>: the open's level before the session, the next open's after it.</summary>
    public static double Spot(Product p, DateTimeOffset t)
    {
        var d = Today(t);
        double from = Level(p, d), to = Level(p, d.AddDays(1));
        var frac = Math.Clamp((t - SessionOpen(d)) / (SessionClose(d) - SessionOpen(d)), 0, 1);
        var noise = frac is > 0 and < 1 ? 0.0004 * Normal(p.Seed, (int)(t.ToUnixTimeSeconds() / 60)) : 0;
        return from * Math.Pow(to / from, frac) * Math.Exp(noise);
    }

    /// <summary>Open, high, low and close of a day's session up to <paramref name="until"/>, minute by minute.</summary>
    public static (double Open, double High, double Low, double Close) Day(Product p, DateOnly d, DateTimeOffset until,
        Func<Product, DateTimeOffset, double> value)
    {
        var open = value(p, SessionOpen(d));
        double high = open, low = open, close = open;
        for (var t = SessionOpen(d); t <= SessionClose(d) && t <= until; t = t.AddMinutes(1))
        {
            close = value(p, t);
            high = Math.Max(high, close);
            low = Math.Min(low, close);
        }
        return (open, high, low, close);
    }

    /// <summary>The product's at-the-money implied volatility: VIX scaled by the product's own daily move.</summary>
    public static double AtmVol(Product p, DateTimeOffset t) => Spot(Vix, t) / 100 * p.DailyVol / 0.010;

    // ---- quotes ----

    public sealed record OptionQuote(double Bid, double Ask, double Model, double Vol, double Delta, double Gamma,
        double Vega, double Theta, double Spot);

    public static OptionQuote Quote(Listing o, DateTimeOffset now)
    {
        var s = Spot(o.Product, now);
        var k = o.Strike;
        var years = Math.Max(60, (SessionClose(DateOnly.ParseExact(o.Expiry, "yyyyMMdd")) - now).TotalSeconds) / (365 * 86400.0);
        var m = Math.Log(k / s);
        var vol = Math.Max(0.05, AtmVol(o.Product, now) * (1 - 1.5 * m + 4 * m * m));
        var sd = vol * Math.Sqrt(years);
        var d1 = (-m + sd * sd / 2) / sd;
        var d2 = d1 - sd;
        var call = o.Right == "C";
        var model = call ? s * N(d1) - k * N(d2) : k * N(-d2) - s * N(-d1);
        var pdf = Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI);
        var tick = model < 3 ? 0.05 : 0.10;
        var spread = Math.Max(tick, Math.Ceiling(model * 0.03 / tick) * tick);
        var bid = Math.Max(0, Math.Floor((model - spread / 2) / tick) * tick);
        return new OptionQuote(Math.Round(bid, 2), Math.Round(bid + spread, 2), model, vol,
            call ? N(d1) : N(d1) - 1, pdf / (s * sd), s * pdf * Math.Sqrt(years) / 100,
            -s * pdf * vol / (2 * Math.Sqrt(years)) / 365, s);
    }

    /// <summary>The price a buyer pays (ask) or a seller gets (bid) now; shares trade a cent off the level.</summary>
    public static double Price(Listing l, bool buy, DateTimeOffset now)
    {
        if (l.IsOption)
        {
            var q = Quote(l, now);
            return buy ? q.Ask : q.Bid;
        }
        return Math.Round(Spot(l.Product, now) + (buy ? 0.01 : -0.01), 2);
    }

    /// <summary>The mark: the option's bid-ask midpoint, or the level.</summary>
    public static double Mark(Listing l, DateTimeOffset now) =>
        l.IsOption ? (Price(l, true, now) + Price(l, false, now)) / 2 : Spot(l.Product, now);

    // ---- numbers ----

    /// <summary>Standard normal cumulative distribution (Abramowitz and Stegun 26.2.17).</summary>
    static double N(double x)
    {
        var t = 1 / (1 + 0.2316419 * Math.Abs(x));
        var poly = t * (0.319381530 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
        var upper = Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI) * poly;
        return x >= 0 ? 1 - upper : upper;
    }

    /// <summary>A standard normal draw fixed by the seed and index (Box-Muller over two hashed uniforms).</summary>
    static double Normal(int seed, int i)
    {
        double u1 = (Hash(seed, $"a{i}") + 1.0) / (uint.MaxValue + 2.0), u2 = Hash(seed, $"b{i}") / (uint.MaxValue + 1.0);
        return Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
    }

    /// <summary>FNV-1a over the seed and text, then mixed: stable across runs and machines.</summary>
    static uint Hash(int seed, string text)
    {
        var h = 2166136261u ^ (uint)seed;
        foreach (var c in text) h = (h ^ c) * 16777619u;
        h = (h ^ (h >> 16)) * 0x85ebca6bu;
        h = (h ^ (h >> 13)) * 0xc2b2ae35u;
        return h ^ (h >> 16);
    }
}
