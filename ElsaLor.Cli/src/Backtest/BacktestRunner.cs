using System.Globalization;
using ElsaLor.Backtesting;
using ElsaLor.Backtesting.Results;
using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Options;
using ElsaLor.Options.Margin;
using ElsaLor.Options.Volatility;

namespace ElsaLor.Cli.Backtest;

/// <summary>
/// Composes a complete option backtest from a parsed spec and strategy.
/// </summary>
public static class BacktestRunner
{
    /// <summary>
    /// The run's line about quote cleaning, or null when there is nothing to say.
    /// </summary>
    internal static string? QuoteCleaningNotice(QuoteCleaning cleaning)
    {
        if (cleaning.Disabled.Count > 0)
        {
            // Names are listed in QuoteCleaning.Names order, not in the order rules were disabled,
            // so the line reads the same for the same set of rules.
            return "quote cleaning off: " + string.Join(", ",
                QuoteCleaning.Names.Where(n => cleaning.Disabled.Any(r => QuoteCleaning.NameOf(r) == n)));
        }
        return null;
    }

    public static async Task<BacktestOutcome> RunAsync(
        BacktestSpec spec,
        IStrategy strategy,
        IExchangeCalendar calendar,
        MarketDataConnection connection,
        BacktestReporting reporting,
        CancellationToken cancellationToken,
        EconomicEventSet? economicEvents = null)
    {
        var (progress, historyProgress, log) = reporting;
        // The cast throws InvalidCastException for any strategy that does not derive from
        // OptionStrategyBase; this runner only composes option backtests.
        var optionStrategy = (OptionStrategyBase)strategy;
        var envelope = optionStrategy.DefineUniverse();
        // The envelope is validated before the band, because the band is checked against it.
        envelope.ValidateAsEnvelope("strategy");
        var band = optionStrategy.DefineBand(envelope);
        // A null band means the strategy declares none, and the validation is skipped.
        band?.ValidateUnder(envelope, "band");
        var dataOptions = BacktestComposer.BuildDataSourceOptions(spec, connection.ConnectionString, envelope);

        if (dataOptions.Underlying.CanBeAssignedEarly)
        {
            log.Warn($"{dataOptions.Underlying.Symbol} options are American-style. Short legs are assigned when the bid falls to or below intrinsic value, checked at each session close. Dividend-driven early exercise is only caught once the market prices it into the bid (there is no dividend calendar here), and assigned stock is settled in cash at intrinsic rather than held overnight. Each assignment before expiry asks the strategy's OnAssignment what to do; the inherited answer, HaltAndFlatten, stops the strategy for the rest of the run, as it ends a live one.");
        }

        var marketDataSource = spec.MarketDataSource ?? BacktestSpec.DefaultMarketDataSource;
        var history = strategy.DefineHistory();
        history.Validate();

        // Checked here rather than allowed to fail later inside the provider: history needs the
        // extended source, and a clear refusal naming it beats a failure deep inside the data call.
        if (history.WantsAnything && marketDataSource != MarketDataSourceKind.Extended)
        {
            throw new RunRefusedException(
                "HistoryNeedsExtendedSource",
                $"This strategy declares history, which only the extended source can serve; this " +
                $"run asked for '{marketDataSource}'.");
        }

        // Declared rather than guessed: a strategy that never reads open interest must not pay
        // for it.
        var optionData = optionStrategy.DefineOptionData()
            ?? throw new RunRefusedException("OptionDataNull", "DefineOptionData() returned null. Return OptionDataSpec.None to declare nothing.");

        // Checked here for the reason the history line above is.
        if (optionData.Has(OptionData.OpenInterest) && marketDataSource != MarketDataSourceKind.Extended)
        {
            throw new RunRefusedException(
                "OpenInterestNeedsExtendedSource",
                $"This strategy declares open interest (DefineOptionData), which only the extended " +
                $"source can serve; this run asked for '{marketDataSource}'.");
        }

        // Checked for the same reason the two above are.
        if (spec.QuoteCleaning.Disabled.Count > 0 && marketDataSource != MarketDataSourceKind.Extended)
        {
            throw new RunRefusedException(
                "QuoteRulesNeedExtendedSource",
                $"backtest.disabledQuoteRules is only honoured by the extended source; this run " +
                $"asked for '{marketDataSource}'.");
        }

        // Said before the data call, not after it: "quote cleaning is off" arriving fifteen
        // seconds into a backtest is late news, and a caller reading nothing else should still
        // learn that their session's quotes reached the strategy raw.
        var cleaningNotice = QuoteCleaningNotice(spec.QuoteCleaning);
        if (cleaningNotice is not null) log.Info(cleaningNotice);

        // Built from the resolved connection, and only when the extended source is used.
        FeedOptions? feedOptions = marketDataSource == MarketDataSourceKind.Extended
            ? new FeedOptions
            {
                BaseUrl = new Uri(connection.FeedUrl
                    ?? throw new RunRefusedException(
                        "ExtendedFeedUrlMissing",
                        "feedUrl is required when backtest.marketDataSource is 'extended'.", "connection"))
            }
            : null;

        // The client exists only when history is wanted. The ten-minute timeout allows for a cold
        // cache, where each uncached day takes about two seconds.
        using var http = history.WantsAnything
            ? new HttpClient { Timeout = TimeSpan.FromMinutes(10) }
            : null;
        // feedOptions is non-null here, because history.WantsAnything already refused any run
        // whose source is not Extended, and Extended always builds feedOptions or throws.
        var feedClient = http is null ? null : new FeedHttpClient(http, feedOptions!, log);
        // null when the run does not want the feed, or declares no VIX series.
        IVolatilityIndexSource? volatilitySource = null;
        if (feedClient is not null
            && (history.Series.HasFlag(HistorySeries.Vix)
                || history.Series.HasFlag(HistorySeries.Vix9D)
                || history.Series.HasFlag(HistorySeries.Vix3M)))
        {
            // Fail fast: the index declared in DefineHistory must have a configured source before
            // the data call fetches anything it would then have nowhere to use.
            volatilitySource = VolatilitySourceFactory.Create(
                connection.VixSource, feedClient, calendar,
                new LoggingHistoryProgress(log, historyProgress, "VIX readings"));
        }
        // Resolve runs even when volatilitySource is null. With no VIX series declared it yields
        // an empty set; FetchHistoryAsync throws if indices are declared but no source was
        // resolved.
        var volatilityIndices = VolatilityDeclaration.Resolve(history, volatilitySource);
        var (source, sourceLifetime) = await MarketDataSourceFactory.CreateAsync(
            marketDataSource,
            dataOptions,
            new FeedSource(feedOptions),
            calendar,
            new BacktestScope(envelope, band, spec.StartDate, spec.EndDate, optionData)
            {
                Cleaning = spec.QuoteCleaning
            },
            log,
            cancellationToken);
        // The source lifetime is disposed when RunAsync returns, after the engine run and the
        // audit reports that still read from source.
        using var ownedSource = sourceLifetime;

        (StrategyHistory History, DeclaredVolatility Volatility)? fetched = null;
        if (history.WantsAnything)
        {
            try
            {
                // feedClient and http are non-null in this branch for the same reason: both exist
                // exactly when history.WantsAnything is true.
                fetched = await FetchHistoryAsync(
                    new FeedHistorySource(feedClient!, calendar, new LoggingHistoryProgress(log, historyProgress, "History fetch")),
                    volatilitySource, volatilityIndices, calendar,
                    BuildHistoryRequest(spec, dataOptions.Underlying.Symbol, history),
                    log,
                    cancellationToken);
            }
            finally
            {
                // The feed is read only while history is fetched.
                http!.Dispose();
            }
        }

        var declaredHistory = fetched?.History;
        if (declaredHistory is not null && !declaredHistory.Coverage.IsComplete)
        {
            log.Warn(CoverageShortfallWarning(declaredHistory.Coverage));
        }

        var engine = new BacktestEngine<OptionMarket>(
            source,
            calendar,
            new BacktestModels<OptionMarket>(
                FillModelFactory.Create(spec.FillModel),
                CommissionModelFactory.Create(spec.Commission),
                new OptionSettlementModel(dataOptions.Underlying),
                new RegTOptionMarginModel(dataOptions.Underlying),
                OccStrikeAdjustments.Known,
                new PayoffRangeMarkCheck()),
            new BacktestConfig { StartingCapital = spec.StartingCapital, FitStartingCapital = spec.FitStartingCapital, Logger = log, Progress = progress },
            declaredHistory,
            fetched?.Volatility,
            economicEvents);

        // Pinned symbols stay streamed for the whole run.
        source.AlwaysStreamed = engine.PinnedSymbols;

        var context = new OptionStrategyContext(engine, engine, dataOptions.Underlying.Instrument, envelope);

        // Watch returns null when nothing needs auditing, hence the conditional call below.
        var bandAudit = AtmIvBandAudit.Watch(history, engine, () => engine.Now, log.Warn);

        var result = await engine.RunAsync(strategy, context, cancellationToken);
        // The run-end reports come after engine.RunAsync, so they cover every slice. An exception
        // or cancellation during the run skips them.
        source.DeltaBandAudit.ReportRunEnd();
        source.HeldExpiryAudit.ReportRunEnd();
        bandAudit?.ReportRunEnd();
        return new BacktestOutcome(result, dataOptions.Underlying);
    }

    /// <summary>
    /// What the history source is asked for: the strategy's declared history over the run's
    /// dates, for the given root.
    /// </summary>
    internal static HistoryRequest BuildHistoryRequest(
        BacktestSpec spec, string root, HistorySpec historySpec) =>
        new(root, spec.StartDate, spec.EndDate, historySpec);

    /// <summary>
    /// Fetches the declared history and, when volatility indices are declared, their readings,
    /// which ride along on the history request.
    /// </summary>
    internal static async Task<(StrategyHistory History, DeclaredVolatility Volatility)> FetchHistoryAsync(
        IHistorySource historySource,
        IVolatilityIndexSource? volatilitySource,
        IReadOnlySet<VolatilityIndex> volatilityIndices,
        IExchangeCalendar calendar,
        HistoryRequest request,
        IStrategyLogger log,
        CancellationToken cancellationToken)
    {
        log.Info(HistoryFetchStartMessage(request));
        var declaredVolatility = DeclaredVolatility.None;
        // With no index declared, the result carries DeclaredVolatility.None and the history
        // request goes out unchanged.
        if (volatilityIndices.Count > 0)
        {
            var source = volatilitySource
                ?? throw new InvalidOperationException(
                    "A volatility index is declared but no volatility source was resolved.");
            log.Info(VolatilitySourceMessage(source.Origin));
            var (lookbackRequest, runRequest) = BuildVolatilityRequests(request, calendar, volatilityIndices);
            // The lookback is fetched and checked before the run's own days, so a refused run does
            // not pay for the larger fetch.
            var lookback = await source.FetchAsync(lookbackRequest, cancellationToken);
            RequireVolatilityLookback(lookback, volatilityIndices,
                HistoryDays.Lookback(calendar, request.FirstRunDate, request.Spec.LookbackDays),
                request.FirstRunDate, calendar);
            var run = await source.FetchAsync(runRequest, cancellationToken);
            // Lookback readings come before run readings, so the combined list keeps date order as
            // long as each fetch returns its own readings in order.
            IReadOnlyList<VolatilityReading> fetchedReadings = [.. lookback, .. run];
            var gap = VolatilityGapWarning(
                fetchedReadings,
                HistoryDays.Run(calendar, request.FirstRunDate, request.LastRunDate), calendar);
            if (gap is not null) log.Warn(gap);
            declaredVolatility = new DeclaredVolatility(volatilityIndices, fetchedReadings);
            // The fetched readings ride along on the history request so the history source builds
            // its VIX series from the same readings the engine sees, rather than fetching them a
            // second time.
            request = request with { VolatilityReadings = fetchedReadings };
        }
        var history = await historySource.FetchAsync(request, cancellationToken);
        return (history, declaredVolatility);
    }

    /// <summary>
    /// The two volatility reads: the lookback window before the run, and the run's own days.
    /// </summary>
    internal static (VolatilityRequest Lookback, VolatilityRequest Run) BuildVolatilityRequests(
        HistoryRequest request, IExchangeCalendar calendar, IReadOnlySet<VolatilityIndex> indices)
    {
        var lookback = HistoryDays.Lookback(calendar, request.FirstRunDate, request.Spec.LookbackDays);
        // Both requests take every declared index. The lookback range runs from the first to the
        // last day HistoryDays returns, which assumes that list is non-empty and in date order.
        return (
            new VolatilityRequest(indices, lookback[0], lookback[^1]),
            new VolatilityRequest(indices, request.FirstRunDate, request.LastRunDate));
    }

    /// <summary>
    /// Refuses a run whose declared volatility lookback has fewer readings than
    /// FeedHistorySource requires for a lookback that long. For a one-day lookback the message
    /// names the day to start on instead.
    /// </summary>
    internal static void RequireVolatilityLookback(
        IReadOnlyList<VolatilityReading> readings,
        IReadOnlySet<VolatilityIndex> indices,
        IReadOnlyList<DateOnly> lookback,
        DateOnly firstRunDate,
        IExchangeCalendar calendar)
    {
        foreach (var index in indices)
        {
            var served = readings.Where(r => r.Index == index)
                .Select(r => calendar.TradingDayOf(r.AsOf)).ToHashSet();
            // Readings are mapped to trading days before matching, so several intraday readings on
            // one day count once, and readings outside the lookback window are ignored.
            var covered = lookback.Count(served.Contains);
            // The required count comes from FeedHistorySource so this refusal and the provider's
            // own tolerance agree. Refusing here, before the run fetch, keeps a short lookback
            // from costing a full download first.
            var required = FeedHistorySource.RequiredLookbackDays(lookback.Count);
            if (covered < required)
            {
                throw new RunRefusedException(
                    "HistoryIncomplete",
                    lookback.Count == 1
                        ? $"DefineHistory asked for 1 trading day of {index}, and that day, {lookback[0]:yyyy-MM-dd}, the trading day before the backtest starts, has no {index} reading. With a one-day lookback that one day must have a reading. " +
                          $"Start the backtest one trading day later, on {OneTradingDayLater(firstRunDate, calendar):yyyy-MM-dd}. Do not remove " +
                          "DefineHistory: without it the run has no VIX at all."
                        : $"DefineHistory asked for {lookback.Count} trading days of {index} and the VIX source had a " +
                          $"reading on {covered}; at least {required} are needed. The lookback starts on {lookback[0]:yyyy-MM-dd}. If that is before the market data's coverage window, " +
                          "shorten it or start the run later. If it is inside the window, the market data is missing those days and changing the strategy will not bring them back: do not remove DefineHistory, contact support instead.");
            }
        }
    }

    // The trading day after the one the run starts on, for the one-day refusal's suggestion.
    private static DateOnly OneTradingDayLater(DateOnly firstRunDate, IExchangeCalendar calendar)
    {
        // A run that starts on a non-trading day is first moved to its first trading day, so the
        // suggestion is always one trading day past the day the run actually begins, never merely
        // the next calendar trading day.
        var day = firstRunDate;
        while (!calendar.IsTradingDay(day)) day = day.AddDays(1);
        day = day.AddDays(1);
        while (!calendar.IsTradingDay(day)) day = day.AddDays(1);
        return day;
    }

    /// <summary>
    /// The line naming what these VIX readings are, printed before the fetch, so the caller
    /// sees which numbers their strategy traded against.
    /// </summary>
    internal static string VolatilitySourceMessage(VolatilityOrigin origin) => origin switch
    {
        VolatilityOrigin.Rebuilt =>
            $"VIX readings are EvdeVel's rebuilt VIX, computed from SPX options with Cboe's published method, one reading an hour from {RebuiltVixSource.FirstReadingEt.ToString("HH:mm", CultureInfo.InvariantCulture)} to {RebuiltVixSource.LastReadingEt.ToString("HH:mm", CultureInfo.InvariantCulture)} ET. Small differences from Cboe's published VIX are expected.",
        VolatilityOrigin.Vendor =>
            "VIX readings come from the market data vendor's own index feed.",
        VolatilityOrigin.Broker =>
            "VIX readings come from the broker's own index feed.",
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Unknown VIX origin.")
    };

    /// <summary>
    /// Warning naming the run's trading days that have no VIX reading, or null when every run
    /// day has one.
    /// </summary>
    internal static string? VolatilityGapWarning(
        IReadOnlyList<VolatilityReading> readings, IReadOnlyList<DateOnly> runDays, IExchangeCalendar calendar)
    {
        // Coverage is counted per trading day across all indices together, so a day with a reading
        // for any one index counts as covered.
        var covered = readings.Select(r => calendar.TradingDayOf(r.AsOf)).ToHashSet();
        var missing = runDays.Where(d => !covered.Contains(d)).ToList();
        if (missing.Count == 0) return null;
        // At most ten dates are listed. For example, 14 missing days print the first ten followed
        // by ", and more".
        var sample = string.Join(", ", missing.Take(10).Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        var more = missing.Count > 10 ? ", and more" : string.Empty;
        return $"VIX has no reading on {missing.Count} of the run's {runDays.Count} trading days: {sample}{more}. On those days ctx.Volatility.Latest(Vix) is null all day and the day " +
               "is missing from ctx.History.Vix.";
    }

    /// <summary>
    /// One line before the history fetch: on a cold cache several minutes can pass with nothing
    /// else said, so the caller could not tell a long download from a hang.
    /// </summary>
    internal static string HistoryFetchStartMessage(HistoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var wanted = new List<string>();
        // Either part may be absent. With no series and no warm-up the list is empty and the
        // message still prints with nothing between the colon and the comma.
        if (request.Spec.Series != HistorySeries.None) wanted.Add($"{request.Spec.LookbackDays} trading days of {request.Spec.Series}");
        if (request.Spec.WarmupDays > 0) wanted.Add($"{request.Spec.WarmupDays} days of indicator warm-up minutes");
        return $"Fetching declared history for {request.Root}: {string.Join(" and ", wanted)}, " +
               $"covering the lookback before {request.FirstRunDate:yyyy-MM-dd} and the run's own days " +
               $"through {request.LastRunDate:yyyy-MM-dd}. A day not already cached takes about two " +
               "seconds, so this can run for several minutes before the first slice.";
    }

    /// <summary>Warning for a history fetch that came up short of what was asked.</summary>
    internal static string CoverageShortfallWarning(HistoryCoverage coverage)
    {
        // Zero days requested gives 0% rather than a division by zero. For example, 3 missing of
        // 60 requested prints 5.0%.
        var fraction = coverage.DaysRequested == 0 ? 0d : (double)coverage.ShortfallDays / coverage.DaysRequested;
        return $"History is short: asked for {coverage.DaysRequested} trading days, served {coverage.DaysServed} ({coverage.ShortfallDays} missing, {fraction.ToString("0.0%", CultureInfo.InvariantCulture)} of the declared " +
               "lookback). The run was not refused (FeedHistorySource tolerates a shortfall this size), but rolling statistics computed over the window rest on fewer observations than the strategy declared. A shortfall in this range is consistent with a stale entry in UsCboeOptionsCalendar's holiday list, the scenario this tolerance was sized for; worth checking before trusting the numbers.";
    }

    /// <summary>Forwards provider progress to the run's log before reporting it downstream.</summary>
    private sealed class LoggingHistoryProgress(
        IStrategyLogger log,
        IProgress<HistoryFetchProgress>? next,
        string label) : IProgress<HistoryFetchProgress>
    {
        public void Report(HistoryFetchProgress value)
        {
            // Reports with no days walked yet are passed on without being logged, so the start of
            // a fetch does not add an empty progress line.
            if (value.DaysWalked > 0)
                log.Info($"{label}: {value.DaysWalked}/{value.DaysTotal} trading days walked, {value.DaysServed} served.");
            // Forwarded after logging whether or not a line was written, so a downstream progress
            // sink sees every report.
            next?.Report(value);
        }
    }
}
