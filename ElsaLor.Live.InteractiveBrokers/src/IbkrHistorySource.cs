using System.Globalization;
using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>Supplies the history requested in <c>DefineHistory</c> when a strategy runs live or paper.
///
/// <para>The daily series are requested outright: <c>TRADES</c> for the underlying's bars and for the
/// VIX closes, and <c>OPTION_IMPLIED_VOLATILITY</c> for the implied volatility series.</para>
///
/// <para>Warm-up reads the underlying's 1-minute <c>TRADES</c> bars of the preceding trading days and,
/// for a run that starts mid-session, the entry day's minutes before the entry.</para>
///
/// <para>The daily frames pin <c>useRTH=1</c>. A trading day missing from the broker is accepted as long
/// as the lookback keeps at least <see cref="MinimumCoverage"/> of its days.</para></summary>
public sealed class IbkrHistorySource
{
    /// <summary>At least this fraction of the lookback's trading days must come back with a usable
    /// close.</summary>
    public const double MinimumCoverage = 0.95;

    internal const string FetchFailedCause = "HistoryFetchFailed";
    internal const string IncompleteCause = "HistoryIncomplete";

    /// <summary>How long one request may wait for its completion marker. The gateway paces historical
    /// requests internally and can leave a result pending for minutes, so waiting forever would turn a
    /// slow gateway into a silent hang.</summary>
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);

    private readonly ITwsClient _client;
    private readonly IExchangeCalendar _calendar;
    private readonly OptionUnderlying _underlying;
    private readonly TimeProvider _clock;
    private readonly string _brokerName;

    public IbkrHistorySource(ITwsClient client, IExchangeCalendar calendar, OptionUnderlying underlying, TimeProvider clock, string brokerName)
    {
        _client = client;
        _calendar = calendar;
        _underlying = underlying;
        _clock = clock;
        _brokerName = brokerName;
    }

    /// <summary><paramref name="today"/> is the trading day the run enters — its daily closes do not exist
    /// yet and are not requested.</summary>
    public async Task<StrategyHistory> FetchAsync(HistorySpec spec, DateOnly today, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(spec);
        RequireSuppliable(spec);
        // An empty spec returns before any broker request is made.
        if (!spec.WantsAnything) return StrategyHistory.Empty;
        var daily = await FetchDailyAsync(spec, today, ct);
        // With no warm-up days no minute request is made, and the daily history is returned as is.
        if (spec.WarmupDays == 0) return daily;
        var warmupSamples = await FetchWarmupAsync(spec.WarmupDays, today, ct);
        return daily with { WarmupSamples = warmupSamples, WarmupInstrument = _underlying.Instrument };
    }

    /// <summary>The daily series only.</summary>
    /// <param name="runStart">The day the run's instance first traded. When it is given and earlier than
    /// <paramref name="day"/>, the prior trading day must be among the kept days. <see langword="null"/>
    /// looks back from <paramref name="day"/> and skips that check.</param>
    public async Task<StrategyHistory> FetchDailyAsync(HistorySpec spec, DateOnly day, CancellationToken ct,
        DateOnly? runStart = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        RequireSuppliable(spec);
        var wantsUnderlying = spec.Series.HasFlag(HistorySeries.UnderlyingBars);
        var wantsIv = spec.Series.HasFlag(HistorySeries.AtmIv);
        var wantsVix = spec.Series.HasFlag(HistorySeries.Vix);
        if (!wantsUnderlying && !wantsIv && !wantsVix)
            return new StrategyHistory { Source = HistorySource.Ibkr };

        // The lookback is anchored at runStart when it is given, but the requested duration still
        // reaches to day. Days after the lookback therefore arrive as well and can be kept, though
        // they do not count toward coverage.
        var lookback = Lookback(runStart ?? day, spec.LookbackDays);
        var duration = DurationCovering(lookback[0], day);

        var underlying = IbkrContractMapper.UnderlyingContract(_underlying);
        Dictionary<DateOnly, HistoricalBar>? bars = wantsUnderlying
            ? await DailyAsync(underlying, "TRADES", duration, $"{_underlying.Symbol} daily bars", ct) : null;
        Dictionary<DateOnly, HistoricalBar>? ivs = wantsIv
            ? await DailyAsync(underlying, "OPTION_IMPLIED_VOLATILITY", duration, $"{_underlying.Symbol} implied volatility", ct) : null;
        Dictionary<DateOnly, HistoricalBar>? vix = wantsVix
            ? await DailyAsync(IbkrContractMapper.VixContract, "TRADES", duration, "VIX", ct) : null;

        // The series answer for complete sessions only: the entry day has no daily bar.
        var ledgerDays = new SortedSet<DateOnly>((bars ?? ivs ?? vix!).Keys.Where(d => d < day && _calendar.IsTradingDay(d)));

        var first = lookback[0];
        var lookbackSet = lookback.ToHashSet();
        var barList = new List<DailyBar>();
        var ivList = new List<DailyValue>();
        var vixList = new List<DailyValue>();
        var kept = new HashSet<DateOnly>();
        var got = 0;
        foreach (var d in ledgerDays.Where(d => d >= first))
        {
            // A day is kept only when every requested series has a value for it.
            HistoricalBar? bar = null, iv = null, v = null;
            if (bars is not null && !bars.TryGetValue(d, out bar)) continue;
            if (ivs is not null && !ivs.TryGetValue(d, out iv)) continue;
            if (vix is not null && !vix.TryGetValue(d, out v)) continue;
            kept.Add(d);
            // Only lookback days count toward coverage. Days between runStart and day are kept for
            // the previous-day check and the series, but they never raise got.
            if (lookbackSet.Contains(d)) got++;
            if (bar is not null) barList.Add(new DailyBar(d, Price(bar.Open), Price(bar.High), Price(bar.Low), Price(bar.Close)));
            if (iv is not null) ivList.Add(new DailyValue(d, Price(iv.Close)));
            if (v is not null) vixList.Add(new DailyValue(d, Price(v.Close)));
        }
        RequireCoverage(spec.Series, got, lookback);
        // The previous-day check applies only after the run's first day. On the first day the
        // lookback ends right before the entry anyway.
        if (runStart is { } started && day > started)
            RequirePreviousDay(spec.Series, day, kept);

        return new StrategyHistory
        {
            Underlying = DailyBarSeries.Of(barList),
            AtmIv = DailyValueSeries.Of(ivList),
            Vix = DailyValueSeries.Of(vixList),
            Source = HistorySource.Ibkr,
            Coverage = new HistoryCoverage(spec.LookbackDays, got),
        };
    }

    private async Task<IReadOnlyList<decimal>> FetchWarmupAsync(int warmupDays, DateOnly today, CancellationToken ct)
    {
        var priorDays = Lookback(today, warmupDays);

        // `now` is read before the request, so the entry day's cut does not move while it is in flight.
        var now = _clock.GetUtcNow();
        // The comparison is strict, so a run started exactly at the open fetches no entry-day
        // minutes.
        var startedInSession = _calendar.IsTradingDay(today) && now > _calendar.SessionOpen(today);

        var bars = await RequestAsync(new HistoricalDataRequest(
            IbkrContractMapper.UnderlyingContract(_underlying),
            EndDateTime: "",
            Duration: $"{warmupDays + (startedInSession ? 1 : 0)} D",
            BarSize: "1 min",
            WhatToShow: "TRADES",
            UseRth: true,
            // Epoch seconds name an instant.
            FormatDate: 2), $"{_underlying.Symbol} 1-minute warm-up", ct);

        // Every minute of the earlier trading days, and on the entry day only the minutes that began
        // more than a minute before the current minute.
        var currentMinute = new DateTimeOffset(now.UtcTicks - now.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
        var kept = priorDays.ToHashSet();
        var underlying = new List<(DateTimeOffset At, decimal Close)>(bars.Count);
        foreach (var bar in bars)
        {
            // With FormatDate 2 the bar date is epoch seconds. A bar whose date does not parse is
            // dropped, not refused.
            if (!long.TryParse(bar.Date, NumberStyles.Integer, CultureInfo.InvariantCulture, out var epoch)) continue;
            var at = DateTimeOffset.FromUnixTimeSeconds(epoch);
            var day = _calendar.TradingDayOf(at);
            // && binds tighter than ||, so the positive-close test applies to prior days and
            // entry-day minutes alike. At 10:05:30 the current minute is 10:05, and entry-day bars
            // are kept only if they start before 10:04.
            if ((kept.Contains(day) || startedInSession && day == today && at < currentMinute.AddMinutes(-1))
                && bar.Close > 0)
                underlying.Add((at, Price(bar.Close)));
        }
        // Samples come out in time order whatever order the bars arrived in.
        return [.. underlying.OrderBy(static s => s.At).Select(static s => s.Close)];
    }

    private async Task<Dictionary<DateOnly, HistoricalBar>> DailyAsync(
        WireContract contract, string whatToShow, string duration, string what, CancellationToken ct)
    {
        var bars = await RequestAsync(new HistoricalDataRequest(
            contract,
            EndDateTime: "",
            Duration: duration,
            BarSize: "1 day",
            WhatToShow: whatToShow,
            UseRth: true,
            FormatDate: 1), what, ct);

        // Nonpositive closes are withholds, not values: an IV bar the gateway has no usable reading for
        // reports a close of zero.
        var byDay = new Dictionary<DateOnly, HistoricalBar>();
        foreach (var bar in bars)
            if (bar.Close > 0 && DateOnly.TryParseExact(bar.Date, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d))
                byDay[d] = bar;
        return byDay;
    }

    private async Task<IReadOnlyList<HistoricalBar>> RequestAsync(HistoricalDataRequest request, string what, CancellationToken ct)
    {
        // The timeout runs on the injected clock, so a substituted TimeProvider controls when it
        // fires.
        using var timeout = new CancellationTokenSource(RequestTimeout, _clock);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        try { return await _client.ReqHistoricalDataAsync(request, linked.Token); }
        catch (IbkrHistoricalDataException ex)
        {
            throw new RunRefusedException(FetchFailedCause,
                $"Fetching the declared history ({what}) from {_brokerName} failed: IB error {ex.Code}, " +
                $"\"{ex.GatewayMessage}\". {Advice(ex.Code)}");
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new RunRefusedException(FetchFailedCause,
                $"Fetching the declared history ({what}) from {_brokerName} did not finish within " +
                $"{RequestTimeout.TotalSeconds:0} seconds. The gateway may be pacing historical-data " +
                $"requests; wait a few minutes and start the run again.");
        }
    }

    private string Advice(int code) => code switch
    {
        162 or 354 or 10090 or 10167 or 10168 =>
            $"The {_brokerName} account needs a market data subscription for this data, and only one " +
            $"session per username receives it: a TWS or mobile login elsewhere takes it away. Check the " +
            $"subscription and close the other session, then start the run again.",
        200 => "The gateway does not know this contract. Contact support.",
        _ => "Start the run again; if it keeps failing, contact support.",
    };

    /// <summary>The <paramref name="count"/> trading days before <paramref name="day"/>, oldest first.</summary>
    private IReadOnlyList<DateOnly> Lookback(DateOnly day, int count)
    {
        var days = new List<DateOnly>(count);
        // Counting starts the day before, so the given day itself is never part of the lookback.
        for (var d = day.AddDays(-1); days.Count < count; d = d.AddDays(-1))
            if (_calendar.IsTradingDay(d)) days.Add(d);
        days.Reverse();
        return days;
    }

    /// <summary>The request duration covering <paramref name="first"/> through <paramref name="day"/>:
    /// calendar days up to a year, whole years beyond.</summary>
    internal static string DurationCovering(DateOnly first, DateOnly day)
    {
        var calendarDays = day.DayNumber - first.DayNumber + 1;
        // Up to 365 calendar days the duration is exact, e.g. 30 days gives "30 D". Beyond that it
        // rounds up to whole years, e.g. 400 days gives ceil(400 / 365) = "2 Y". The frame can
        // then reach further back than the lookback, and the loop below drops those extra days.
        return calendarDays > 365 ? $"{(int)Math.Ceiling(calendarDays / 365.0)} Y" : $"{calendarDays} D";
    }

    /// <summary>The trading day before <paramref name="day"/> must be among the kept days.</summary>
    private void RequirePreviousDay(HistorySeries series, DateOnly day, IReadOnlySet<DateOnly> kept)
    {
        var previous = day.AddDays(-1);
        while (!_calendar.IsTradingDay(previous)) previous = previous.AddDays(-1);
        if (kept.Contains(previous)) return;
        throw new InvalidOperationException(
            $"{_brokerName} has not yet published {series} for {previous:yyyy-MM-dd}. If that day is " +
            $"missing from the broker for good, starting the run again accepts the gap, as a backtest would.");
    }

    /// <summary>A lookback the broker does not sufficiently answer is refused, not run on thinner data
    /// than asked for.</summary>
    private static void RequireCoverage(HistorySeries series, int got, IReadOnlyList<DateOnly> lookback)
    {
        // Needed is rounded up. 20 days need 19 and 252 days need ceil(239.4) = 240, so a single
        // missing day already fails a lookback of fewer than 20 days.
        var needed = (int)Math.Ceiling(lookback.Count * MinimumCoverage);
        if (got >= needed) return;
        throw new RunRefusedException(IncompleteCause,
            $"DefineHistory asked for {lookback.Count} trading days of {series} and the broker served {got}; " +
            $"at least {needed} are needed. The lookback starts on {lookback[0]:yyyy-MM-dd}. A shorter " +
            $"lookback may fit what the broker holds for this account; changing it makes a different " +
            $"strategy, so backtest it again before trading it.");
    }

    /// <summary>A series requested by name that no source in this adapter supplies is refused at the
    /// boundary.</summary>
    private static void RequireSuppliable(HistorySpec spec)
    {
        // Both names are checked before any request, so a declaration that cannot be met is
        // refused without touching the gateway.
        foreach (var (series, name) in new[] { (HistorySeries.Vix9D, "Vix9D"), (HistorySeries.Vix3M, "Vix3M") })
            if (spec.Series.HasFlag(series))
                throw new RunRefusedException("HistoryVolatilityIndexUnavailable",
                    $"DefineHistory asked for {name}. No source supplies {name} yet; only VIX is " +
                    $"available. Remove {name} from the declaration.");
    }

    /// <summary>
    /// The double is converted to decimal and rounded to 8 places, so series values carry at most 8
    /// decimals.
    /// </summary>
    private static decimal Price(double value) => Math.Round((decimal)value, 8);
}
