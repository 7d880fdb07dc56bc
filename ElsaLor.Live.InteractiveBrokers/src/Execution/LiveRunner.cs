using ElsaLor.Backtesting.Plots;
using ElsaLor.Contracts;
using ElsaLor.Core;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Live.Approval;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Live.Reconciliation;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>
/// The one live run, as a library call. Everything the run reports goes to its
/// <see cref="IRunEventSink"/>.
/// </summary>
public static partial class LiveRunner
{
    /// <summary>What the broker is asked to deliver: live data for a real account, delayed otherwise.</summary>
    internal static IbkrMarketDataType RequestedType(BrokerEnvironment environment) =>
        environment == BrokerEnvironment.Live
            ? IbkrMarketDataType.Live
            : IbkrMarketDataType.Delayed;

    /// <summary>
    /// The provider options one run is shaped to.
    ///
    /// <para>
    /// The streaming budget is derived from the session's line allowance, one line fewer when
    /// VIX is streamed, and never below one.
    /// </para>
    /// </summary>
    internal static IbkrOptions BuildIbkrOptions(
        OptionSelector envelope, OptionSelector? band,
        LiveEngineOptions options, string brokerName, int allowance,
        bool openInterest = false, bool streamVix = false) => new()
    {
        MarketDataType = RequestedType(options.Environment),
        RequireLiveData = options.RequireLiveData,
        Envelope = envelope,
        Band = band,
        Underlying = OptionUnderlying.ForRoots(envelope.RootFilter),
        BrokerName = brokerName,
        MaxStreamingLines = Math.Max(1,
            IbkrLineBudget.ForAllowance(allowance) - (streamVix ? 1 : 0)),
        OpenInterest = openInterest,
        StreamVix = streamVix
    };

    /// <summary>
    /// The strategy's declared history, validated.
    /// </summary>
    /// <exception cref="RunRefusedException">
    /// The strategy declared volatility-index history that has no source.
    /// </exception>
    internal static HistorySpec DeclaredHistory(IStrategy strategy)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        var spec = strategy.DefineHistory();
        spec.Validate();

        foreach (var (series, name) in new[]
        {
            (HistorySeries.Vix9D, "Vix9D"),
            (HistorySeries.Vix3M, "Vix3M")
        })
        {
            if (spec.Series.HasFlag(series))
            {
                throw new RunRefusedException(
                    "HistoryVolatilityIndexUnavailable",
                    $"DefineHistory asked for {name}. No source supplies {name} yet; only VIX is " +
                    $"available. Remove {name} from the declaration.");
            }
        }

        return spec;
    }

    /// <summary>
    /// Whether the run reads open interest: declared in the option strategy's option data.
    /// </summary>
    internal static bool DeclaresOpenInterest(IStrategy strategy)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        // A strategy that is not option-based, or that declares no option data, never reads open
        // interest.
        return strategy is OptionStrategyBase os
               && os.DefineOptionData()?.Has(OptionData.OpenInterest) == true;
    }

    /// <summary>
    /// The broker's health as of <paramref name="now"/>: whether the session is open and when
    /// it closes, on a trading day.
    /// </summary>
    internal static BrokerHealthDto BuildHealth(
        bool connected,
        DateTimeOffset? lastTickAt,
        IbkrMarketDataType? served,
        IExchangeCalendar calendar,
        DateTimeOffset now)
    {
        // The day comes from the calendar, not from the date of now. On a non-trading day, the
        // session reports closed with no closing time.
        var day = calendar.TradingDayOf(now);
        var sessionOpen = false;
        string? closesAt = null;

        if (calendar.IsTradingDay(day))
        {
            var close = calendar.SessionClose(day);
            // The session counts as open from its opening instant up to, but excluding, its close.
            sessionOpen = now >= calendar.SessionOpen(day) && now < close;
            closesAt = close.ToString("o");
        }

        return new BrokerHealthDto(
            connected,
            lastTickAt?.ToString("o"),
            sessionOpen,
            closesAt,
            served?.ToString());
    }

    /// <summary>
    /// The engine's hooks, each writing what it receives to the run's event stream.
    /// </summary>
    internal static LiveEngineHooks BuildHooks(
        IRunEventSink events,
        IProgress<LiveProgress> progress,
        IProgress<LiveSnapshot> snapshots,
        string underlyingSymbol,
        LiveEngineOptions options,
        AccountBaseline baseline,
        IMarginModel<OptionMarket> margin) =>
        new()
        {
            Progress = progress,

            OnFill = (fill, index) =>
            {
                events.Write(RunEventMapping.Fill(fill, index));
            },

            OnBrokerExecution = execution => { events.Write(RunEventMapping.Execution(execution)); },

            Snapshots = snapshots,

            OnPlot = BuildOnPlot(events),

            OnUnderlying = BuildOnUnderlying(events, underlyingSymbol),

            StopRequest = options.StopRequest,

            Limits = options.Limits,

            Baseline = baseline,

            Margin = margin,

            Approval = options.Approval,

            ApprovalSink = options.Approval == null ? null : new RunEventApprovalSink(events),

            OnAlert = alert => { events.Write(RunEventMapping.Alert(alert)); }
        };


    /// <summary>
    /// Writes the strategy's recorded plot samples to the event stream.
    /// </summary>
    internal static Action<string, int, PlotSample> BuildOnPlot(IRunEventSink events) =>
        (series, ordinal, sample) => { events.Write(RunEventMapping.Plot(series, ordinal, sample)); };

    /// <summary>
    /// Each price is tagged with the symbol fixed when the hook was built.
    /// </summary>
    internal static Action<DateTimeOffset, decimal> BuildOnUnderlying(
        IRunEventSink events, string symbol) =>
        (at, price) => { events.Write(RunEventMapping.Underlying(symbol, at, price)); };

    /// <summary>
    /// Refuses a paper-marked account logged in to something that is not paper, and a
    /// real-money run without order approval.
    /// </summary>
    internal static void CheckEnvironment(LiveEngineOptions options, string? gatewayAccount, string brokerName)
    {
        // This check runs whenever the run is set up as paper. A null account counts as paper only
        // if IsPaper says so.
        if (options.Environment == BrokerEnvironment.Paper && !IbkrAccountKind.IsPaper(gatewayAccount))
        {
            throw new RunRefusedException(
                "PaperAccountIsReal",
                $"This broker account is set up as paper, but {brokerName} is logged in to account " +
                $"{gatewayAccount}, which is not a paper account. Change the account's environment on " +
                "the Brokers page, or log the gateway in to your paper account.");
        }

        // A real run without approval is treated as a caller error, not a user refusal, so it
        // throws InvalidOperationException rather than RunRefusedException.
        if (options.Environment == BrokerEnvironment.Live && options.Approval is null)
            throw new InvalidOperationException("A real-money run must have order approval.");
    }

    /// <summary>
    /// Fetches what the strategy declared, and says, in plain words, what came back versus
    /// what was asked for -- so a shorter lookback than asked for is never run quietly.
    /// </summary>
    internal static async Task<LiveHistory?> FetchHistoryAsync(
        ITwsClient client, IExchangeCalendar calendar, OptionUnderlying underlying,
        TimeProvider clock, string brokerName, HistorySpec spec, DateOnly today,
        IStrategyLogger log, CancellationToken ct)
    {
        // When nothing is declared, the run gets no history object at all, not an empty one.
        if (!spec.WantsAnything)
        {
            return null;
        }

        var source = new IbkrHistorySource(client, calendar,
            underlying, clock, brokerName);

        log.Info(
            $"Fetching the declared history from {brokerName}: {spec.LookbackDays} trading day(s) of " +
            $"{spec.Series}, {spec.WarmupDays} warm-up day(s).");
        var history = await source.FetchAsync(spec, today, ct);
        log.Info(
            $"History from {brokerName}: {history.Underlying.Count} daily bar(s), {history.AtmIv.Count} " +
            $"implied-volatility day(s), {history.Vix.Count} VIX day(s), {history.WarmupSamples.Count} warm-up " +
            "minute(s). These are the broker's numbers: the ATM IV is IBKR's own 30-day measure and VIX is " +
            "Cboe's, where a backtest computes both from option quotes, so they differ slightly from the " +
            "backtest's.");

        // A spec that asks only for warm-up has no lookback to fall short of, so no shortfall
        // warning is given.
        if (spec.Series != HistorySeries.None && !history.Coverage.IsComplete)
        {
            log.Warn(
                $"The declared lookback came back {history.Coverage.ShortfallDays} trading day(s) short " +
                $"({history.Coverage.DaysServed} of {history.Coverage.DaysRequested}). ctx.History.Coverage " +
                "carries both numbers.");
        }

        // Later daily fetches reuse the same source and spec, passing today as the anchor.
        return new LiveHistory(
            history,
            today,
            (day, token) => source.FetchDailyAsync(spec, day, token, today));
    }
}
