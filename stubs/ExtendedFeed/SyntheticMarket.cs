// Part of the stand-in for the market-data vendor's feed server (see Program.cs).
using System.Collections.Concurrent;

namespace ExtendedFeed;

/// <summary>
/// The market the stand-in answers from, computed from the request alone, so that any date and
/// strike asked for gets the same, mutually consistent quotes every time:
/// each underlying's level at a day's open follows slow waves around a base, and the day's minutes
/// run from that open to the next day's as a random bridge seeded from the date; three expiries a
/// week (Monday, Wednesday, Friday), each quoted on weekdays from nine weeks before it to its
/// close; a fixed strike ladder 10% either side of the base; Black-Scholes prices and greeks at an
/// implied volatility that moves by the day and skews with the strike, with a bid and ask around
/// each price. Vega and rho are per unit of volatility and rate, theta per calendar day.
/// </summary>
public static class SyntheticMarket
{
    const double Rate = 0.04;
    const int ListedDays = 63;
    const int OpenMinute = 570, CloseMinute = 960;
    static readonly DateOnly FirstExpiry = new(2020, 1, 1), LastExpiry = new(2030, 12, 31);

    /// <summary>The minute bars' times, as minutes after midnight ET: 09:30 to 16:00.</summary>
    public static readonly int[] MinuteBars = [.. Enumerable.Range(OpenMinute, CloseMinute - OpenMinute + 1)];

    /// <summary>The hourly bars' times: 09:30 to 15:30.</summary>
    public static readonly int[] HourlyBars = [.. Enumerable.Range(0, 7).Select(h => OpenMinute + 60 * h)];

    public sealed record Underlying(int Seed, double Base, decimal Step);

    static readonly Underlying Spx = new(1, 5000, 10), Rut = new(2, 2000, 5);
    static readonly Dictionary<string, Underlying> BySymbol = new()
    {
        ["SPX"] = Spx, ["SPXW"] = Spx, ["RUT"] = Rut, ["RUTW"] = Rut,
        ["XSP"] = new(3, 500, 1), ["SPY"] = new(4, 500, 1), ["QQQ"] = new(5, 400, 1), ["IWM"] = new(6, 200, 0.5m),
    };

    static readonly DateOnly[] AllExpiries =
        [.. Enumerable.Range(0, LastExpiry.DayNumber - FirstExpiry.DayNumber + 1).Select(FirstExpiry.AddDays).Where(IsExpiryDay)];

    static readonly ConcurrentDictionary<(int Seed, int Day), double[]> Paths = new();

    static bool IsExpiryDay(DateOnly d) => d.DayOfWeek is DayOfWeek.Monday or DayOfWeek.Wednesday or DayOfWeek.Friday;

    static bool IsWeekday(DateOnly d) => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    /// <summary>Every listed expiry of a symbol, or null for a symbol the market does not hold.</summary>
    public static IReadOnlyList<DateOnly>? Expirations(string symbol) => BySymbol.ContainsKey(symbol) ? AllExpiries : null;

    /// <summary>One listed expiry of a symbol, or null when there is no such listing.</summary>
    public static Expiry? Series(string symbol, DateOnly expiration) =>
        BySymbol.TryGetValue(symbol, out var u) && IsExpiryDay(expiration) && expiration >= FirstExpiry && expiration <= LastExpiry
            ? new Expiry(u, expiration) : null;

    /// <summary>The level at a day's open: two slow waves around the base.</summary>
    static double Level(Underlying u, int day) =>
        u.Base * (1 + 0.04 * Math.Sin(2 * Math.PI * day / 250) + 0.02 * Math.Sin(2 * Math.PI * day / 37 + u.Seed));

    /// <summary>A day's minute levels from its open to the next day's open, seeded from the date.</summary>
    static double[] Path(Underlying u, int day) => Paths.GetOrAdd((u.Seed, day), _ =>
    {
        var random = new Random(day * 7919 + u.Seed);
        int n = CloseMinute - OpenMinute;
        double from = Level(u, day), to = Level(u, day + 1), step = from * 0.008 / Math.Sqrt(n);
        var walk = new double[n + 1];
        for (var i = 1; i <= n; i++)
            walk[i] = walk[i - 1] + step * (random.NextDouble() * 2 - 1) * Math.Sqrt(3);
        return [.. walk.Select((w, i) => Math.Round(from + (to - from) * i / n + w - walk[n] * i / n, 2))];
    });

    /// <summary>A bar's prices and first-order greeks.</summary>
    public readonly record struct Greeks(double Bid, double Ask, double Delta, double Theta, double Vega, double Rho, double Iv);

    public sealed class Expiry(Underlying u, DateOnly expiration)
    {
        public DateOnly Expiration => expiration;

        public IReadOnlyList<decimal> Strikes { get; } = Ladder(u);

        static decimal[] Ladder(Underlying u)
        {
            var low = Math.Round((decimal)u.Base * 0.9m / u.Step) * u.Step;
            var count = (int)((decimal)u.Base * 0.2m / u.Step);
            return [.. Enumerable.Range(0, count + 1).Select(i => low + i * u.Step)];
        }

        /// <summary>The weekdays this expiry is quoted on, in order.</summary>
        public IEnumerable<DateOnly> QuoteDates() =>
            Enumerable.Range(0, ListedDays + 1).Select(expiration.AddDays(-ListedDays).AddDays).Where(IsWeekday);

        public bool QuotedOn(DateOnly date) =>
            IsWeekday(date) && date <= expiration && date >= expiration.AddDays(-ListedDays);

        /// <summary>The underlying's level at a bar, minutes after midnight ET.</summary>
        public double Spot(DateOnly date, int minute) => Path(u, date.DayNumber)[minute - OpenMinute];

        public Greeks Price(DateOnly date, int minute, double spot, decimal strike, char right)
        {
            var dayNumber = date.DayNumber;
            var k = (double)strike;
            var years = Math.Max(1, (expiration.DayNumber - dayNumber) * 1440 + CloseMinute - minute) / 525600.0;
            var dayVol = 0.13 + 0.025 * (1 + Math.Sin(2 * Math.PI * dayNumber / 90));
            var iv = Math.Clamp(dayVol * (1 - 1.2 * Math.Log(k / spot)), 0.05, 2);
            var root = Math.Sqrt(years);
            var d1 = (Math.Log(spot / k) + (Rate + iv * iv / 2) * years) / (iv * root);
            var d2 = d1 - iv * root;
            var discount = k * Math.Exp(-Rate * years);
            var pdf = Math.Exp(-d1 * d1 / 2) / Math.Sqrt(2 * Math.PI);
            var decay = -spot * pdf * iv / (2 * root);
            var call = right == 'C';
            var price = call ? spot * Cdf(d1) - discount * Cdf(d2) : discount * Cdf(-d2) - spot * Cdf(-d1);
            var tick = price < 3 ? 0.05 : 0.10;
            var half = Math.Max(tick, price * 0.01);
            return new Greeks(
                Bid: Math.Max(0, Math.Floor((price - half) / tick) * tick),
                Ask: Math.Max(tick, Math.Ceiling((price + half) / tick) * tick),
                Delta: call ? Cdf(d1) : Cdf(d1) - 1,
                Theta: (call ? decay - Rate * discount * Cdf(d2) : decay + Rate * discount * Cdf(-d2)) / 365,
                Vega: spot * pdf * root,
                Rho: call ? years * discount * Cdf(d2) : -years * discount * Cdf(-d2),
                Iv: iv);
        }

        /// <summary>A contract's open interest at a day's start: highest near the base, a seeded spread around it.</summary>
        public long OpenInterest(DateOnly date, decimal strike, char right)
        {
            var near = Math.Exp(-50 * Math.Pow(Math.Log((double)strike / u.Base), 2));
            var random = new Random((int)(strike * 2) * 31 + date.DayNumber * 17 + right + expiration.DayNumber);
            return (long)(4000 * near) + random.Next(500);
        }
    }

    /// <summary>The standard normal distribution function (Abramowitz and Stegun 26.2.17).</summary>
    static double Cdf(double x)
    {
        var t = 1 / (1 + 0.2316419 * Math.Abs(x));
        var tail = Math.Exp(-x * x / 2) / Math.Sqrt(2 * Math.PI)
            * t * (0.319381530 + t * (-0.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
        return x >= 0 ? 1 - tail : tail;
    }
}
