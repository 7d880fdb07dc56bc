using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Strategies;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Live.Reconciliation;
using ElsaLor.Options;
using ElsaLor.Options.Margin;

namespace ElsaLor.Live.InteractiveBrokers.Execution;

public static partial class LiveRunner
{
    /// <summary>
    /// Connects to the gateway the broker settings name, takes over the account (refusing a paper
    /// run logged in to a real account), runs the strategy on the live engine until it ends or
    /// <paramref name="ct"/> is cancelled, and writes the run's result. Returns the exit code, 0;
    /// a refusal or a fault propagates as its exception.
    /// </summary>
    public static async Task<int> RunAsync(
        IStrategy strategy, LiveEngineOptions options, IRunEventSink events, IStrategyLogger log,
        string brokerName, CancellationToken ct)
    {
        var clock = TimeProvider.System;
        IExchangeCalendar calendar = new UsCboeOptionsCalendar();
        var today = calendar.TradingDayOf(clock.GetUtcNow());
        var connection = IbkrConnectionResolver.Resolve(options.SettingsJson);
        var allowance = IbkrLineBudget.ResolveAllowance(options.SettingsJson);

        var spec = DeclaredHistory(strategy);
        var optionStrategy = (OptionStrategyBase)strategy;
        var envelope = optionStrategy.DefineUniverse();
        var band = optionStrategy.DefineBand(envelope);
        var ibkrOptions = BuildIbkrOptions(envelope, band, options, brokerName, allowance,
            DeclaresOpenInterest(strategy), streamVix: spec.Series.HasFlag(HistorySeries.Vix));
        var underlying = ibkrOptions.Underlying;

        var (source, client) = await IbkrOptionDataSourceFactory.CreateAsync(
            connection, ibkrOptions, clock, today, log.Warn, ct);
        try
        {
            var equity = await client.GetNetLiquidationAsync(ct);
            CheckEnvironment(options, equity.Account, brokerName);
            var account = connection.Account ?? equity.Account;

            // What the account holds in the run's universe at the start is its baseline: the run
            // leaves it alone, and only with AdoptExistingPositions does it start on top of it.
            var opening = new Dictionary<IInstrument, int>();
            foreach (var p in await client.GetPositionsAsync(ct))
                if (p.Account == account && p.Quantity != 0
                    && IbkrInstrumentMapper.Map("position", new(p.SecType, p.Symbol, p.TradingClass, p.LastTradeDate,
                        p.Strike, p.Right), underlying, log.Warn) is { } instrument
                    && LiveUniverse.Contains(instrument, underlying))
                    opening[instrument] = opening.GetValueOrDefault(instrument) + (int)p.Quantity;
            if (opening.Count > 0 && !options.AdoptExistingPositions)
                throw new RunRefusedException("ExistingPositions",
                    $"The {brokerName} account {account} already holds {opening.Count} position(s) in this run's " +
                    $"underlying ({string.Join(", ", opening.Keys.Select(RunEventMapping.Symbol))}). Close them first, " +
                    "or start the run with adoptExistingPositions to leave them in place beside it.");
            var baseline = new AccountBaseline(opening, underlying);

            var history = await FetchHistoryAsync(client, calendar, underlying, clock, brokerName, spec, today, log, ct);
            var volatility = new LiveVolatilityReadings(spec.VolatilityIndices, calendar);
            source.VolatilityReading = volatility.Record;

            using var provider = new IbkrExecutionProvider(client, underlying, clock, log.Warn, account, ct, brokerName);
            // The account's daily-loss ceiling is enforced here, on the broker's own daily P&L.
            using var pnl = options.Limits is { } limits
                ? client.SubscribeDailyPnl(account, dailyPnl =>
                {
                    if (limits.RejectAccountPnl(dailyPnl) is { } breach)
                        provider.RaiseFault(new LiveLimitBreachedException(breach));
                })
                : null;
            if (pnl is not null) provider.PnlSubscriptionReqId = ((TwsClient)client).PnlReqId;

            var setup = LiveSetupBuilder.Build(
                new LiveAccountSetup(account, equity.Value, equity.Currency, options.Environment,
                    options.RequireLiveData, allowance.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new LiveStrategySetup(underlying.Symbol, envelope, band, strategy.Cadence, options.StrategyKind,
                    strategy.GetType().Name));
            // A live run's progress has no event of its own: the snapshots carry its equity and fills.
            var hooks = BuildHooks(events, new LiveProgressReporter(_ => { }),
                new LiveSnapshotReporter(snapshot => events.Write(RunEventMapping.Snapshot(snapshot, setup,
                    BuildHealth(client.IsConnected, source.LastTickAt, source.ServedMarketDataType, calendar,
                        clock.GetUtcNow())))),
                underlying.Symbol, options, baseline, new RegTOptionMarginModel(underlying));

            var engine = new LiveEngine(source, provider, calendar, log, equity.Value, hooks,
                options.EconomicEvents, history, volatility);
            source.AlwaysStreamed = engine.PinnedSymbols;
            var context = new OptionStrategyContext(engine, engine, underlying.Instrument, envelope);
            await engine.RunAsync(strategy, context, ct);

            events.Write(RunEventMapping.LiveResult(equity.Value, engine.RealizedPnl, engine.Fills, engine.EquityCurve));
            return 0;
        }
        finally
        {
            await source.DisposeAsync();
        }
    }
}
