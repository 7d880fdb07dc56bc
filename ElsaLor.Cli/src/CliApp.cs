/*
 * Dispatches on the first argument: a compile check that prints the compiler's verdict as one
 * camel-case JSON line, or a run that parses a spec, binds its strategy and hands one RunSetup to
 * the backtest or the live path. Both paths write through one EventWriter on stdout and one
 * StderrLogger on stderr, and both get a token linked to LiveStopSignal whose registration is
 * disposed on every exit. The backtest path writes started, then progress and history events as
 * they are reported, then fills, plots, underlying samples and the result, in that order. The live
 * path starts a stdin control channel beside the broker runner and returns the runner's code.
 */
using System.Globalization;
using System.Text.Json;
using ElsaLor.Backtesting;
using ElsaLor.Backtesting.Results;
using ElsaLor.Cli.Backtest;
using ElsaLor.Cli.Configuration;
using ElsaLor.Cli.Input;
using ElsaLor.Cli.Observability;
using ElsaLor.Cli.Output;
using ElsaLor.Cli.Reporting;
using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Data.Common;
using ElsaLor.Data.ExtendedFeed;
using ElsaLor.Live;
using ElsaLor.Live.Approval;
using ElsaLor.Live.Hosting;
using ElsaLor.Options;
using ElsaLor.Strategies.Compilation;

namespace ElsaLor.Cli;

/// <summary>
/// The program: <c>compile</c> as the first argument checks C# strategy source and writes one
/// <see cref="CompileResult"/> line; anything else runs the run-spec read from
/// <c>--config &lt;path&gt;</c> (else stdin) in its mode, writing its events to stdout as
/// newline-delimited JSON and its log to stderr.
/// </summary>
/// <remarks>
/// Exit codes: 0 on success, 2 for a refused or invalid spec, 1 for any other failure; a
/// live run exits with its runner's code. Every failure ends in one <see cref="ErrorEvent"/>.
/// </remarks>
public static class CliApp
{
    /// <summary>
    /// spec is declared outside the try so the general catch can tag a captured failure with the
    /// strategy type; it stays null for compile runs and for failures before or during parsing.
    /// </summary>
    public static async Task<int> RunAsync(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        var events = new EventWriter(stdout);
        var log = new StderrLogger(stderr);
        // The registration is disposed in finally, so even the early compile return leaves no link
        // to the stop signal behind.
        var (token, registration) = LiveStopSignal.LinkedToken(CancellationToken.None);
        RunSpec? spec = null;
        try
        {
            // Only an exact, case-sensitive compile takes this path; it writes straight to stdout
            // rather than through the EventWriter and returns 0 even when the check finds errors,
            // because the verdict travels inside the result.
            if (args.Length > 0 && args[0] == "compile")
            {
                var result = new StrategyCompiler().Check(RunSpecReader.ReadCompileInput(args, stdin));
                await stdout.WriteLineAsync(JsonSerializer.Serialize(result, JsonDefaults.CamelCase));
                return 0;
            }

            // Parsing, binding and the economic-events requirement run in this order, so a bad
            // spec fails before any data source or broker is touched.
            spec = RunSpecReader.ParseJson(RunSpecReader.ReadSpecText(args, stdin));
            var binding = StrategyRegistry.Create(spec.Strategy);
            StrategyRegistry.RequireEconomicEvents(binding, spec);
            // The event set is mapped only when the spec carries a payload; otherwise null reaches
            // both paths, and the live path then skips its coverage warnings.
            var setup = new RunSetup(spec, binding, new UsCboeOptionsCalendar(),
                spec.EconomicEvents is { } payload ? EconomicEventSetMapper.ToSet(payload) : null);
            // Any mode other than the exact string backtest goes to the live path, which relies on
            // spec.Live being present.
            return spec.Mode == "backtest"
                ? await BacktestAsync(setup, args, events, log, token)
                : await LiveAsync(setup, stdin, events, log, stderr, token);
        }
        catch (Exception ex) when (ex is ArgumentException or JsonException)
        {
            // Only argument and JSON errors count as spec problems; they are reported with code 2
            // and not captured.
            events.Write(ErrorEvent.For(2, ex));
            return 2;
        }
        catch (Exception ex)
        {
            // Any other failure is captured with the run id from the environment and, if parsing
            // got that far, the strategy type, then reported with code 1.
            CliErrors.Capture(ex, Environment.GetEnvironmentVariable(CliErrors.RunIdVariable), spec?.Strategy.Type);
            events.Write(ErrorEvent.For(1, ex));
            return 1;
        }
        finally
        {
            registration.Dispose();
        }
    }

    /// <summary>
    /// Returns 0 whenever the replay completes; every failure surfaces as an exception that
    /// RunAsync maps to an exit code.
    /// </summary>
    static async Task<int> BacktestAsync(RunSetup setup, string[] args, EventWriter events, StderrLogger log, CancellationToken ct)
    {
        var (spec, binding, calendar, economicEvents) = setup;
        var backtest = spec.Backtest!;
        var kind = backtest.MarketDataSource ?? BacktestSpec.DefaultMarketDataSource;
        // Only the slot for the chosen source is resolved: the standard source gets a connection
        // string, the extended one a feed URL, and the unused slots get an empty string or null;
        // the VIX source is always resolved.
        var connection = new MarketDataConnection(
            kind == MarketDataSourceKind.Standard ? ConnectionStringResolver.Resolve(RunSpecReader.ConnectionOverride(args)) : "",
            kind == MarketDataSourceKind.Extended ? ExtendedFeedUrlResolver.Resolve(RunSpecReader.FeedUrlOverride(args)) : null,
            VixSourceResolver.Resolve());

        // total is zero when the window holds no replayable day; the warning names the last
        // replayable day, and the run still goes ahead.
        var total = TradingDayCounter.CountReplayable(backtest.StartDate, backtest.EndDate, calendar, TimeProvider.System);
        if (total == 0)
            log.Warn($"No trading day to replay between {backtest.Start} and {backtest.End}: the last replayable day is {ReplayWindow.LastReplayableDay(calendar, TimeProvider.System):yyyy-MM-dd}.");
        // The same zone id is sent in the started event and later turned into a TimeZoneInfo for
        // plot and underlying events.
        var zoneId = ((IExchangeCalendar)calendar).MarketTimeZoneId;
        events.Write(new StartedEvent("backtest", spec.Strategy.Type,
            JsonSerializer.SerializeToElement(binding.EffectiveSettings, binding.EffectiveSettings.GetType(), JsonDefaults.CamelCase),
            new PeriodDto(backtest.Start, backtest.End), total, zoneId));

        // seq and lastBar change only inside the progress callback, which SyncProgress runs inline
        // on the reporting thread.
        int seq = 0;
        var lastBar = DateTimeOffset.UtcNow;
        var progress = new SyncProgress<BacktestProgress>(p =>
        {
            var now = DateTimeOffset.UtcNow;
            // With total 250 and 50 days done the percent is 20.0; with total 0 it is 100.0, so
            // nothing divides by zero. seq is 1 on the first event, and the last field is the
            // milliseconds since the previous progress event, or since setup for the first one.
            events.Write(new ProgressEvent(p.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), p.TradingDaysDone, total,
                total > 0 ? 100.0 * p.TradingDaysDone / total : 100.0, p.Equity,
                ++seq, now.ToString("o"), (long)(now - lastBar).TotalMilliseconds));
            lastBar = now;
        });
        // History progress is forwarded inline too, so history and progress events keep the order
        // they were reported in.
        var history = new SyncProgress<HistoryFetchProgress>(h => events.Write(new HistoryEvent(h.DaysWalked, h.DaysServed, h.DaysTotal)));

        var outcome = await BacktestRunner.RunAsync(backtest, binding.Strategy, calendar, connection,
            new BacktestReporting(progress, history, log), ct, economicEvents);

        var r = outcome.Result;
        // Trades are extracted once, so fill events and the result share one leg-to-trade map.
        var extraction = TradeExtractor.Extract(r.Fills);
        var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
        foreach (var fill in FillEventMapper.From(r.Fills, extraction.LegTradeSeq))
            events.Write(fill);
        foreach (var plot in PlotEventMapper.From(r.Plots, r.Fills, zone))
            events.Write(plot);
        // Underlying samples are written only when the outcome names an underlying; the source is
        // given by its spec name.
        if (outcome.Underlying is { } underlying)
            foreach (var sample in UnderlyingEventMapper.From(r.UnderlyingCurve, r.Fills, underlying.Symbol, MarketDataSourceKindParser.ToSpecName(kind), zone))
                events.Write(sample);
        // The export finishes before the result event is written; with no output directory the
        // result carries an empty string.
        if (backtest.OutputDir is { } dir)
            ResultExporter.Write(dir, r);
        events.Write(new ResultEvent("backtest", ResultSummaryMapper.From(r), backtest.OutputDir ?? "",
            extraction.LegTradeSeq.Select(link => new FillTradeLinkDto(link.Key.Fill, link.Key.Leg, link.Value)).ToList()));
        return 0;
    }

    /// <summary>
    /// Loads the broker plug-in named in the spec, warns about economic-event coverage from today's
    /// local date, builds engine options with credentials from the environment, then runs until the
    /// runner returns its code.
    /// </summary>
    static async Task<int> LiveAsync(RunSetup setup, TextReader stdin, EventWriter events, StderrLogger log, TextWriter stderr, CancellationToken ct)
    {
        var (spec, binding, _, economicEvents) = setup;
        var live = spec.Live!;
        // A null from TryLoad becomes a refusal that names the live.broker.type field.
        var runner = LiveBrokerPluginLoader.TryLoad(live.Broker.Type)
            ?? throw new RunRefusedException("UnknownBrokerType",
                $"No broker plug-in serves live.broker.type '{live.Broker.Type}'.", "live.broker.type");
        if (economicEvents is not null)
            foreach (var warning in EconomicEventCoverage.Warnings(economicEvents, DateOnly.FromDateTime(DateTime.Now)))
                log.Warn(warning);

        var (settings, secret) = BrokerCredentials.FromEnvironment(Environment.GetEnvironmentVariable);
        var inbox = new ApprovalInbox();
        var stopRequest = new LiveStopRequest();
        // The same inbox and stop request go into the engine options and to the control channel;
        // this is how stdin commands reach the running engine.
        var options = live.ToEngineOptions(settings, spec.Strategy.Type, secret, inbox, economicEvents)
            with { StopRequest = stopRequest };

        // The channel reads on a thread of its own: a console read blocks its caller and does not
        // stop when cancelled, so the run ends without waiting for it (and the source stays
        // undisposed for a late stop).
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The channel gets the inbox only when the spec asks for approval, and the strategy only
        // when it implements IOperatorOrderSink; it also gets cts.Cancel, so it can end the run
        // itself.
        _ = Task.Run(() => LiveControlChannel.RunAsync(stdin, stopRequest, binding.Strategy as IOperatorOrderSink,
            live.Approval is null ? null : inbox, cts.Cancel, stderr, cts.Token));
        try
        {
            return await runner.RunAsync(binding.Strategy, options, events, log, cts.Token);
        }
        finally
        {
            // Cancelling once the runner returns also stops the control channel, whose task is
            // never awaited.
            cts.Cancel();
        }
    }

    /// <summary>Reports on the caller's thread, so events keep the order they were reported in.</summary>
    sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Calls the delegate inline, unlike Progress&lt;T&gt;, which posts to a captured
        /// synchronization context or to the thread pool.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
