/*
 * Drives one strategy against a live account. StreamUntilDoneAsync pulls market slices, and for
 * each one StepSlice advances volatility readings, history, provider events, approvals, equity and
 * host reports, then hands over to StepStrategy for the day start, indicators, scheduled work and
 * cadence callbacks, in that order. Orders from the strategy pass through Submit, which checks
 * guardrails and margin before handing them to an approval desk when one is configured, or else
 * straight to the provider. Provider events for fills, statuses, executions and position snapshots
 * flow back into the portfolio and the strategy, and reconciliation books settlements and
 * assignments as fills the engine creates itself. Callbacks run through Guard or TryRun, which
 * record the first exception in _fault so the step loop stops; RunAsync then runs ShutdownAsync in
 * a finally block and rethrows that fault afterwards.
 */
using System.Runtime.ExceptionServices;
using ElsaLor.Backtesting;
using ElsaLor.Backtesting.Indicators;
using ElsaLor.Backtesting.Plots;
using ElsaLor.Backtesting.Results;
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;
using ElsaLor.Live.Approval;
using ElsaLor.Live.Reconciliation;
using ElsaLor.Contracts;

namespace ElsaLor.Live;

/// <summary>
/// Runs a strategy against a live account. The same <see cref="IStrategy"/> that passed its backtest runs
/// here unchanged; the difference is that the clock is the wall clock, the market data is
/// streamed rather than iterated, and the fills are real.
/// </summary>
public sealed class LiveEngine : IStrategyContext, IMarketView<OptionMarket>, IOrderFlow
{
    private readonly IMarketDataSource<OptionMarket> _data;
    private readonly ILiveExecutionProvider _provider;
    private readonly IExchangeCalendar _calendar;
    private readonly IStrategyLogger _logger;
    /// <summary>
    /// The run's own book, created from startingCapital; every fill passed to DeliverFill,
    /// reconciliation corrections included, is applied to it.
    /// </summary>
    private readonly Portfolio _portfolio;

    /// <summary>
    /// What the strategy sees: _fullHistory cut through the current trading day, recut at each new
    /// day and again when a refresh arrives.
    /// </summary>
    public StrategyHistory History { get; private set; } = StrategyHistory.Empty;

    private readonly Scheduler _scheduler = new();
    private readonly IndicatorRegistry _indicators = new();
    /// <summary>
    /// Start of the last minute fed to indicators, so each in-session minute is fed at most once.
    /// </summary>
    private DateTimeOffset? _lastIndicatorMinute;
    /// <summary>
    /// All the history the run holds; its warm-up samples are used once at start and cleared when a
    /// refresh replaces it.
    /// </summary>
    private StrategyHistory _fullHistory;
    /// <summary>
    /// The latest day the history was fetched for; stepping into a later day holds that day's start
    /// until a refresh arrives. When null, no refresh is ever started.
    /// </summary>
    private DateOnly? _historyFetchedFor;
    private readonly Func<DateOnly, CancellationToken, Task<StrategyHistory>> _refreshHistory;
    /// <summary>
    /// The refresh attempt in flight, or null between attempts.
    /// </summary>
    private Task<StrategyHistory> _historyRefresh;
    /// <summary>
    /// Earliest slice time at which the next refresh attempt may start; MinValue lets the first
    /// attempt start at once.
    /// </summary>
    private DateTimeOffset _historyRetryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// The last refresh error that was logged, so a failure that keeps repeating the same message
    /// is warned about once.
    /// </summary>
    private string _historyRefreshError;
    /// <summary>
    /// Day whose OnDayStart is being withheld until its history refresh arrives; null when no day
    /// start is pending.
    /// </summary>
    private DateOnly? _dayStartHeldFor;
    private CancellationToken _runToken;
    private readonly LiveVolatilityReadings _volatility;
    private readonly PlotRecorder _plots;
    private readonly DayTracker _dayTracker = new();
    private DaySession _day = DaySession.Unknown;
    private readonly IProgress<LiveProgress> _progress;
    private readonly Action<Fill, int> _onFill;
    private readonly Action<LiveAlert> _onAlert;
    private readonly Action<BrokerExecution> _onBrokerExecution;
    private readonly TimeSpan _shutdownTimeout;
    private readonly IProgress<LiveSnapshot> _snapshots;
    private readonly Action<DateTimeOffset, decimal> _onUnderlying;
    private readonly LiveStopRequest _stopRequest;
    private readonly LiveLimits _limits;
    private readonly IMarginModel<OptionMarket> _margin;
    private readonly AccountBaseline _baseline;
    private readonly ApprovalDesk _approvals;
    /// <summary>
    /// Timestamp of the slice being processed, set before any step work; Now converts it to market
    /// time.
    /// </summary>
    private DateTimeOffset _now;
    /// <summary>
    /// Market of the latest slice; null before the first slice, which Submit, Current and the final
    /// snapshot all check.
    /// </summary>
    private OptionMarket _current;
    /// <summary>
    /// When OnData last fired under the cadence; null makes the next due check fire at once.
    /// </summary>
    private DateTimeOffset? _lastOnData;
    /// <summary>
    /// Set by the first slice; before that, Plot records without a timestamp.
    /// </summary>
    private bool _started;
    /// <summary>
    /// First exception of the run; Fault only sets it while it is null, so later errors never
    /// replace it. RunAsync rethrows it after shutdown.
    /// </summary>
    private Exception _fault;
    /// <summary>
    /// Marked volatile because provider event handlers read it; once set, callbacks only report and
    /// no longer call the strategy.
    /// </summary>
    private volatile bool _shuttingDown;
    /// <summary>
    /// Set once by HaltAndFlatten; any non-null value halts the run.
    /// </summary>
    private string _haltReason;
    private bool Halted => _haltReason is not null;
    private readonly List<Fill> _fills = [];
    private readonly List<EquityPoint> _equityCurve = [];
    /// <summary>
    /// MinValue makes the first slice report at once; the same holds for the underlying below.
    /// </summary>
    private DateTimeOffset _lastSnapshotAt = DateTimeOffset.MinValue;
    private DateTimeOffset _lastUnderlyingAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Orders by id, for snapshots and shutdown triage; an entry is replaced on modify or reprice
    /// and pruned once a snapshot no longer finds it open.
    /// </summary>
    private readonly Dictionary<Guid, Order> _ordersById = [];
    /// <summary>
    /// Statuses raised by the approval desk itself, queued and then reported after the callback
    /// that caused them has finished.
    /// </summary>
    private readonly Queue<OrderStatusUpdate> _engineStatuses = [];
    private bool _reportingEngineStatuses;
    /// <summary>
    /// Built in SubscribeToProvider and shared by broker status events and queued engine statuses,
    /// so both reach the strategy by the same route.
    /// </summary>
    private Action<OrderStatusUpdate> _reportStatus;

    public LiveEngine(
        IMarketDataSource<OptionMarket> data,
        ILiveExecutionProvider provider,
        IExchangeCalendar calendar,
        IStrategyLogger logger,
        decimal startingCapital,
        LiveEngineHooks hooks = null,
        EconomicEventSet economicEvents = null,
        LiveHistory history = null,
        LiveVolatilityReadings volatility = null)
    {
        _data = data;
        _provider = provider;
        _calendar = calendar;
        _logger = logger;
        _portfolio = new Portfolio(startingCapital);
        // Without a LiveHistory the run starts with empty history and never refreshes it, because
        // _refreshHistory stays null.
        _fullHistory = history?.Initial ?? StrategyHistory.Empty;
        _historyFetchedFor = history?.FetchedFor;
        _refreshHistory = history?.Refresh;
        _volatility = volatility;
        // The calendar reads Now through a delegate, so each query sees the market time of the
        // current slice.
        Events = economicEvents is null
            ? UnavailableEconomicCalendar.Instance
            : new EconomicCalendar(economicEvents, () => Now);
        _progress = hooks?.Progress;
        _onFill = hooks?.OnFill;
        _onAlert = hooks?.OnAlert;
        _onBrokerExecution = hooks?.OnBrokerExecution;
        // Each shutdown drain waits at most this long; the default is 15 seconds.
        _shutdownTimeout = hooks?.ShutdownTimeout ?? TimeSpan.FromSeconds(15);
        _snapshots = hooks?.Snapshots;
        _onUnderlying = hooks?.OnUnderlying;
        _stopRequest = hooks?.StopRequest;
        _limits = hooks?.Limits;
        _margin = hooks?.Margin;
        _baseline = hooks?.Baseline ?? AccountBaseline.None;
        _plots = new PlotRecorder(logger, hooks?.OnPlot);
        // Approval is optional, but it requires a sink. The desk is wired back into the engine's
        // limits, order map, status queue and ActionRefused event.
        if (hooks?.Approval is { } approval)
        {
            var sink = hooks.ApprovalSink ?? throw new ArgumentException(
                "A run with order approval needs an ApprovalSink to show its prompts to.", nameof(hooks));
            _approvals = new ApprovalDesk(
                approval,
                sink,
                provider,
                new ApprovalDeskHost(
                    EnforceLimits,
                    repriced => _ordersById[repriced.Id] = repriced,
                    _engineStatuses.Enqueue,
                    refused => ActionRefused?.Invoke(refused)),
                logger);
        }
    }

    public DateTimeOffset Now => _calendar.ToMarketTime(_now);

    public IExchangeCalendar Calendar => _calendar;

    public IEconomicCalendar Events { get; }
    public DaySession Day => _day;
    public IPortfolio Portfolio => _portfolio;
    public IVolatilityReadings Volatility => _volatility ?? VolatilityReadings.Undeclared;

    /// <summary>
    /// Guardrails run before margin and before the order is recorded. A breach therefore throws
    /// without registering the order, and a halted run hands back a ticket already marked Rejected
    /// without reaching the broker.
    /// </summary>
    public OrderTicket Submit(Order order)
    {
        // A halted run refuses quietly: the ticket comes back already rejected, and the order is
        // neither recorded nor sent.
        if (Halted)
        {
            var refused = new OrderTicket(order.Id);
            refused.SetStatus(OrderStatus.Rejected);
            return refused;
        }

        // EnforceLimits throws on a breach, so a refused order is never recorded or submitted.
        EnforceLimits(order);
        // Margin can only be assessed once a market snapshot exists, and it only ever warns.
        if (_margin is not null && _current is not null) WarnIfMarginBreached(order);
        // Recorded before submission, so snapshots and shutdown triage can look the order up from
        // its ticket's id.
        _ordersById[order.Id] = order;
        return _approvals?.Submit(order, HeldByInstrument(), _current) ?? _provider.Submit(order);
    }

    /// <summary>
    /// Refuses an order that would break a guardrail, hard, and faults the run.
    /// </summary>
    private void EnforceLimits(Order order)
    {
        // With no limits configured there is no breach. Holdings are passed as they stand now,
        // without this order.
        var breach = _limits?.RejectOrder(order, HeldByInstrument());
        if (breach is null) return;
        // The fault is recorded before the throw, so even if the strategy catches the exception
        // the run stops at the next slice's fault check.
        var exception = new LiveLimitBreachedException(breach);
        Fault(exception);
        throw exception;
    }

    /// <summary>
    /// Warns when an order would raise what the account must hold as margin above what it holds
    /// as equity. Warning rather than refusing, because the margin model is advisory in live
    /// trading and the broker is the authority on what the account can carry.
    /// </summary>
    private void WarnIfMarginBreached(Order order)
    {
        // Projects the book as if the order filled in full, adding each leg's signed quantity; for
        // example, short 2 of a put plus a leg buying 1 gives -1.
        var held = HeldByInstrument();
        var afterwards = new Dictionary<IInstrument, int>(held);
        foreach (var leg in order.Legs) afterwards[leg.Instrument] = afterwards.GetValueOrDefault(leg.Instrument) + leg.SignedQuantity;

        // An incomplete assessment gives no warning, since no total can be trusted.
        var requirement = _margin.Assess(afterwards, _current);
        if (!requirement.Complete) return;

        var holding = _portfolio.Equity(_current, out var unpriced);
        if (unpriced > 0) return;      // cannot say what the account holds; do not claim a shortfall

        // No shortfall: the equity covers the requirement.
        if (requirement.Total <= holding) return;

        // An order that does not raise the requirement is not what put the account short.
        var now = _margin.Assess(held, _current);
        // Example: 12,000 required afterwards against 10,000 of equity, but 13,000 required now.
        // The order lowers the requirement, so no warning is given.
        if (!now.Complete || requirement.Total <= now.Total) return;

        // The single largest component, when the model names one, is added to the message.
        var worst = requirement.Largest;
        _logger.Warn($"Order {order.Id} would leave the account requiring {requirement.Total:0.00} in margin "
                   + $"against {holding:0.00} of equity"
                   + (worst is null ? "" : $", the largest single requirement being {worst.Requirement:0.00} "
                                         + $"for the {worst.Label}")
                   + ". Submitting anyway: this margin model is advisory in live trading. "
                   + "IBKR is the authority on what the account can actually carry.");
    }

    /// <summary>
    /// Net open quantity per instrument, with closed positions left out. Each call builds a new
    /// dictionary, so callers may change what they get.
    /// </summary>
    private Dictionary<IInstrument, int> HeldByInstrument()
    {
        var held = new Dictionary<IInstrument, int>();
        foreach (var position in _portfolio.Positions.Values)
            if (position.IsOpen) held[position.Instrument] = held.GetValueOrDefault(position.Instrument) + position.Quantity;
        return held;
    }

    public void Cancel(OrderTicket ticket)
    {
        // With an approval desk, the cancel goes through it together with the current holdings and
        // market; otherwise it goes straight to the provider.
        if (_approvals is null) _provider.Cancel(ticket);
        else _approvals.Cancel(ticket.OrderId, HeldByInstrument(), _current);
    }

    public void Modify(OrderTicket ticket, decimal newNetLimit)
    {
        var modified = _approvals is null
            ? _provider.Modify(ticket, newNetLimit)
            : _approvals.Modify(ticket.OrderId, newNetLimit, HeldByInstrument(), _current);
        // A null result means no order changed; otherwise the stored order is replaced, so
        // snapshots show the new limit.
        if (modified is not null) _ordersById[modified.Id] = modified;
    }

    /// <summary>
    /// The desk merges its own tickets with the broker's open orders when one is configured.
    /// </summary>
    public IReadOnlyList<OrderTicket> OpenOrders =>
        _approvals?.OpenOrders(_provider.GetOpenOrders()) ?? _provider.GetOpenOrders();
    public ISchedule Schedule => _scheduler;
    public void Subscribe(IEnumerable<IInstrument> instruments) => _data.Subscribe(instruments);
    public void Subscribe(UniverseSpec spec) => _data.Subscribe(spec);
    public void Unsubscribe(IEnumerable<IInstrument> instruments) => _data.Unsubscribe(instruments);
    public IStrategyLogger Log => _logger;
    /// <summary>
    /// Before the first slice there is no slice time to stamp the point with, so none is passed.
    /// </summary>
    public void Plot(string name, decimal? value) => _plots.Plot(name, value, now: _started ? _now : null);
    public IIndicatorRegistry Indicators => _indicators;

    /// <summary>
    /// Stops the strategy. At shutdown, orders that would open new exposure are cancelled; orders
    /// that only close it are left working, because stopping a strategy should not send a
    /// stop-loss to market (<see cref="ShutdownTriage"/>). Positions stay open at the broker and
    /// can be managed there.
    /// </summary>
    public void HaltAndFlatten(string reason)
    {
        // Only the first reason counts and later calls do nothing. Nothing is cancelled here: the
        // step loop sees Halted and ShutdownAsync handles the book.
        if (Halted) return;
        _haltReason = HaltReason.Sentence(reason);
        _logger.Warn("The strategy asked to stop: " + _haltReason
                   + " It trades no more: orders that would open or add are cancelled, "
                   + "nothing is closed for you, positions stay open, and the run ends.");
    }

    public event Action SliceArrived;

    public OptionMarket Current =>
        _current ?? throw new InvalidOperationException("No market snapshot yet (before the first slice).");
    public event Action<Fill> FillApplied;
    public event Action<OrderStatusUpdate> StatusApplied;
    public event Action<OrderActionRefused> ActionRefused;
    public IReadOnlyList<Fill> Fills => _fills;
    public decimal RealizedPnl => _portfolio.RealizedPnl;

    public IReadOnlyList<EquityPoint> EquityCurve => _equityCurve;

    /// <summary>
    /// Replaced as a whole set and never changed in place, so a reader on another thread sees one
    /// complete set.
    /// </summary>
    private volatile IReadOnlyCollection<IInstrument> _pinned = [];
    public IReadOnlyCollection<IInstrument> PinnedSymbols() => _pinned;

    /// <summary>The current state of the run: what is open, what is working, and what it is worth.</summary>
    public LiveSnapshot BuildSnapshot(OptionMarket prices)
    {
        // Unrealized P&L, equity and margin stay null unless every open position has a mark, so a
        // partial sum is never shown as the total.
        var (positions, unrealized, complete) = MarkOpenPositions(prices);

        return new LiveSnapshot(
            At: _now,
            Spot: prices.Underlying > 0 ? prices.Underlying : null,
            Positions: positions,
            Orders: SnapshotOpenOrders(),
            RealizedPnl: _portfolio.RealizedPnl,
            UnrealizedPnl: complete ? unrealized : null,
            Equity: complete ? _portfolio.Equity(prices) : null,
            FillCount: _fills.Count,
            MarksComplete: complete,
            MarginRequirement: complete ? MarginRequirementOrNull(prices) : null);
    }

    private (IReadOnlyList<LiveSnapshotPosition> Positions, decimal Unrealized, bool Complete) MarkOpenPositions(
        OptionMarket prices)
    {
        var open = new List<LiveSnapshotPosition>();
        var complete = true;
        var unrealized = 0m;

        foreach (var position in _portfolio.Positions.Values)
        {
            if (!position.IsOpen) continue;

            // A position with no usable quote is listed unmarked and makes the whole set
            // incomplete.
            var mark = MarkPrice.From(prices.GetQuote(position.Instrument));
            if (mark is not { } price)
            {
                complete = false;
                open.Add(new LiveSnapshotPosition(position, null, null));
                continue;
            }

            // Example: long 2 contracts at an average of 1.50, marked at 1.80, multiplier 100,
            // gives (1.80 − 1.50) × 2 × 100 = 60.
            var pnl = (price - position.AveragePrice) * position.Quantity * position.Instrument.Multiplier;
            unrealized += pnl;
            open.Add(new LiveSnapshotPosition(position, price, pnl));
        }

        return (open, unrealized, complete);
    }

    private IReadOnlyList<LiveSnapshotOrder> SnapshotOpenOrders()
    {
        var open = OpenOrders;
        var orders = new List<LiveSnapshotOrder>(open.Count);

        // Tickets with no recorded order are left out of the snapshot.
        foreach (var ticket in open)
            if (_ordersById.TryGetValue(ticket.OrderId, out var order)) orders.Add(new LiveSnapshotOrder(order, ticket.Status));

        // Prunes the order map only when it holds more ids than there are open tickets. The stale
        // ids are copied to a list first, because a dictionary cannot be changed while its keys
        // are being enumerated.
        if (_ordersById.Count > open.Count)
        {
            var live = open.Select(t => t.OrderId).ToHashSet();
            foreach (var id in _ordersById.Keys.Where(id => !live.Contains(id)).ToList()) _ordersById.Remove(id);
        }

        return orders;
    }

    /// <summary>
    /// The margin the open book requires under this run's margin model, or <c>null</c>
    /// where there is no model or the model cannot give a complete figure over the held
    /// instruments. The figure is this run's own estimate: it does not see the account's other
    /// holdings.
    /// </summary>
    private decimal? MarginRequirementOrNull(OptionMarket prices)
    {
        // With no model, or an incomplete assessment, no figure is given.
        if (_margin is null) return null;
        var held = HeldByInstrument();
        var requirement = _margin.Assess(held, prices);
        return requirement.Complete ? requirement.Total : null;
    }

    /// <summary>
    /// Pinned instruments are those with an open position, a resting broker order, or an order the
    /// desk has not sent. The set is recomputed after start and after every slice.
    /// </summary>
    private void RefreshPinnedSymbols()
    {
        var pinned = new HashSet<IInstrument>();
        foreach (var position in _portfolio.Positions.Values)
            if (position.IsOpen) pinned.Add(position.Instrument);
        foreach (var instrument in _provider.RestingOrderInstruments) pinned.Add(instrument);
        if (_approvals is not null)
            foreach (var instrument in _approvals.UnsentInstruments) pinned.Add(instrument);
        _pinned = pinned;
    }

    public async Task RunAsync(IStrategy strategy, IStrategyContext ctx, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(strategy);
        // Kept so that history refreshes, which run on the thread pool, can be cancelled with the
        // run.
        _runToken = cancellationToken;
        // Handlers are attached before OnStart, so fills and statuses from orders placed in
        // OnStart reach the strategy.
        SubscribeToProvider(strategy, ctx);

        try
        {
            // A failing or halting OnStart skips streaming and OnEnd, but the finally block still
            // shuts down.
            if (Guard(() => strategy.OnStart(ctx)) && !Halted)
            {
                WarmUpIndicators();
                RefreshPinnedSymbols();
                await StreamUntilDoneAsync(strategy, ctx, cancellationToken);
                // OnEnd runs only after a clean finish; pending provider work is processed first,
                // so the strategy sees the last fills.
                if (_fault is null && !Halted)
                {
                    _provider.ProcessPending();
                    Guard(() => strategy.OnEnd(ctx));
                }
            }
        }
        finally
        {
            await ShutdownAsync();
            // Detached before the provider is disposed.
            _provider.Faulted -= Fault;
            _provider.ExecutionReported -= OnExecutionReported;
            _provider.Dispose();
            // The data source is disposed only if it supports async disposal.
            if (_data is IAsyncDisposable data) await data.DisposeAsync();
        }

        // The first fault is rethrown with its original stack trace, after shutdown and disposal
        // have finished.
        if (_fault is not null)
            ExceptionDispatchInfo.Capture(_fault).Throw();
    }

    private void SubscribeToProvider(IStrategy strategy, IStrategyContext ctx)
    {
        // Fills are applied to the book before anyone is told; see DeliverFill.
        _provider.OrderFilled += fill => DeliverFill(fill, strategy, ctx);
        // During shutdown a status only reaches StatusApplied, with errors logged. Otherwise a
        // failing StatusApplied faults the run and the strategy is not told.
        _reportStatus = update =>
        {
            if (_shuttingDown)
                ReportDuringShutdown(() => StatusApplied?.Invoke(update), "an order status");
            else if (!Guard(() => StatusApplied?.Invoke(update)))
                return;

            if (!_shuttingDown && !Halted)
                Guard(() => strategy.OnOrderStatus(ctx, update));
        };
        // The approval desk sees a broker status before the strategy, so its view is current when
        // the strategy reacts.
        _provider.OrderStatusChanged += update =>
        {
            // TryRun is used rather than Guard, so a desk error faults the run; during shutdown
            // such errors are only logged.
            if (_approvals is not null)
            {
                if (_shuttingDown)
                    ReportDuringShutdown(() => _approvals.OnBrokerStatus(update), "an order status to its approval");
                else
                    TryRun(() => _approvals.OnBrokerStatus(update));
            }

            _reportStatus(update);
        };
        _provider.Faulted += Fault;
        _provider.ExecutionReported += OnExecutionReported;
        _provider.PositionSnapshotReceived += snapshot => OnPositionSnapshot(snapshot, strategy, ctx);
    }

    /// <summary>
    /// During shutdown the snapshot is only logged; otherwise reconciliation runs under TryRun, and
    /// any error faults the run.
    /// </summary>
    private void OnPositionSnapshot(BrokerPositionSnapshot snapshot, IStrategy strategy, IStrategyContext ctx)
    {
        if (_shuttingDown)
        {
            ReportDuringShutdown(
                () => _logger.Warn(
                    $"A broker position snapshot ({snapshot.Positions.Count} position(s)) arrived " +
                    "during shutdown; not reconciling. The run is ending and a correction booked here could not be acted on."),
                "a position snapshot that arrived during shutdown");
            return;
        }

        TryRun(() => ApplyReconciliation(snapshot, strategy, ctx));
    }

    private void DeliverFill(Fill fill, IStrategy strategy, IStrategyContext ctx)
    {
        // The book and the fill list are updated first and without conditions, so they match the
        // account even when reporting fails or the strategy is halted.
        _portfolio.ApplyFill(fill);
        _fills.Add(fill);
        // Zero-based position of this fill in Fills, passed to the host with it.
        var index = _fills.Count - 1;

        // During shutdown the fill is still reported, but the strategy is not called back.
        if (_shuttingDown)
        {
            ReportDuringShutdown(() => FillApplied?.Invoke(fill), $"fill {index} to the strategy's book");
            ReportDuringShutdown(() => _onFill?.Invoke(fill, index), $"fill {index}");
            return;
        }

        // The strategy's own book hook runs first; if it fails, neither the host nor the strategy
        // is told of the fill.
        if (!Guard(() => FillApplied?.Invoke(fill)))
            return;

        Guard(() => _onFill?.Invoke(fill, index));

        // A halted strategy still has its fills booked and reported, but OnFill is not called.
        if (!Halted)
            Guard(() => strategy.OnFill(ctx, fill));
    }

    private void OnExecutionReported(BrokerExecution execution)
    {
        // Execution reports go to the host only; the strategy is not called.
        if (!_shuttingDown)
        {
            TryRun(() => _onBrokerExecution?.Invoke(execution));
            return;
        }

        ReportDuringShutdown(() => _onBrokerExecution?.Invoke(execution), $"execution {execution.BrokerExecutionId}");
    }

    /// <summary>
    /// Logs and swallows every exception, cancellation included, so one failed report cannot stop
    /// the remaining shutdown steps.
    /// </summary>
    private void ReportDuringShutdown(Action report, string what)
    {
        try
        {
            report();
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not report {what} during shutdown: {exception.Message}");
        }
    }

    private async Task StreamUntilDoneAsync(IStrategy strategy, IStrategyContext ctx, CancellationToken ct)
    {
        var cadence = strategy.Cadence;
        // Null, so the first slice counts as a new day.
        DateOnly? currentDay = null;

        try
        {
            await foreach (var slice in _data.StreamAsync(ct))
            {
                var day = _calendar.TradingDayOf(slice.Timestamp);
                var isNewDay = currentDay != day;
                currentDay = day;

                // Clock and market are set before any step work, so Now, Current and order checks
                // inside the step see this slice.
                _now = slice.Timestamp;
                _started = true;
                _current = slice.Market;

                // A false result means a fault, a halt or a refused history day, and the loop
                // ends.
                if (!StepSlice(strategy, ctx, slice, isNewDay, cadence)) break;

                // Runs after the step, so the pinned set includes orders and positions the
                // strategy has just created.
                RefreshPinnedSymbols();
            }
        }
        catch (OperationCanceledException)
        {
            // user cancelled; proceed to shutdown
        }
    }

    private bool StepSlice(IStrategy strategy, IStrategyContext ctx, MarketSlice<OptionMarket> slice, bool isNewDay, Cadence cadence)
    {
        // Steps here run in order: plots, volatility, history, position snapshot request, provider
        // events, approvals, equity, host reports, and then the strategy.
        if (isNewDay) _plots.BeginDay();

        // Before the strategy acts.
        _volatility?.Advance(_now);

        // The day's history, brought up to the new day where it is behind.
        if (isNewDay) BeginHistoryDay(_calendar.TradingDayOf(_now));

        // A broker position snapshot is requested once per new trading day; the reply reconciles
        // the book through PositionSnapshotReceived.
        if (isNewDay)
            _provider.RequestPositionSnapshot();

        // Pending provider events are processed here on the step, so fills, statuses and
        // reconciliation land before the strategy acts. They can fault or halt the run, which is
        // checked right after.
        _provider.ProcessPending();
        if (_fault is not null || Halted) return false;

        // The desk steps with this slice's market and current holdings; an error or a halt ends
        // the run.
        if (_approvals is not null && !GuardStep(() => _approvals.Step(slice.Market, HeldByInstrument()))) return false;

        // An equity point is added for every slice, out-of-session slices included.
        decimal equity = _portfolio.Equity(slice.Market);
        _equityCurve.Add(new EquityPoint(_now, equity));

        // A host progress handler that throws faults the run like a strategy callback.
        if (!Guard(() => _progress?.Report(new LiveProgress(_now, equity, _fills.Count)))) return false;

        if (!ReportSnapshot(slice)) return false;
        if (!ReportUnderlying(slice)) return false;

        return StepStrategy(strategy, ctx, slice, isNewDay, cadence);
    }

    private bool StepStrategy(
        IStrategy strategy,
        IStrategyContext ctx,
        MarketSlice<OptionMarket> slice,
        bool isNewDay,
        Cadence cadence)
    {
        // The day tracker is updated on every slice, before any callback, so Day is current for
        // the strategy.
        _day = _dayTracker.Update(slice.Market.Day, slice.Market.Underlying, isNewDay, _calendar.IsInSession(_now));

        // SliceArrived fires only in session.
        if (_calendar.IsInSession(_now) && !GuardStep(() => SliceArrived?.Invoke())) return false;

        // While a day start is held, the strategy gets nothing else: no indicators, scheduled work
        // or OnData. Waiting keeps the run going, Overdue ends it, and Arrived releases the held
        // OnDayStart.
        if (_dayStartHeldFor is { } held)
            switch (PollHistoryRefresh(held))
            {
                case HistoryRefreshState.Waiting:
                    return true;
                case HistoryRefreshState.Overdue:
                    return false;
                default:
                    _dayStartHeldFor = null;
                    if (!GuardStep(() => strategy.OnDayStart(ctx))) return false;
                    break;
            }
        else if (isNewDay && !GuardStep(() => strategy.OnDayStart(ctx)))
            return false;

        FeedIndicators(slice.Market);

        if (!GuardStep(() => _scheduler.FireDue(_now, _calendar, ctx))) return false;

        // IsCadenceDue is evaluated only when the cadence is enabled, and it stamps _lastOnData
        // only when due. For example, a 5-minute interval that fired at 10:00 fires next on the
        // first slice at or after 10:05.
        if (cadence.IsEnabled && IsCadenceDue(ref _lastOnData, _now, cadence.Interval!.Value) && !GuardStep(() => strategy.OnData(ctx)))
            return false;
        return true;
    }

    // The length of the regular cash session.
    private static readonly TimeSpan CashSession = TimeSpan.FromHours(6.5);

    private void FeedIndicators(OptionMarket market)
    {
        // Indicators are fed in session only.
        if (!_calendar.IsInSession(_now)) return;

        // Bucket by floor, and stamp the minute with its start.
        var minute = new DateTimeOffset(_now.UtcTicks - _now.UtcTicks % TimeSpan.TicksPerMinute, TimeSpan.Zero);
        var day = _calendar.TradingDayOf(_now);
        var sessionOpen = _calendar.SessionOpen(day);
        var cashCloseAt = sessionOpen + CashSession;
        // Example: a 09:30 open gives a 16:00 cash close; on a 13:00 early close the session close
        // is earlier and wins, so the bar starting 13:00 is the last one fed.
        var lastMinute = cashCloseAt < _calendar.SessionClose(day) ? cashCloseAt : _calendar.SessionClose(day);
        if (minute > lastMinute) return;        // the cash close, or an earlier close, is the last bar
        // Only the first slice of each minute feeds the indicators, so each gets one sample per
        // minute, taken from that slice's market.
        if (minute == _lastIndicatorMinute) return;

        _lastIndicatorMinute = minute;
        _indicators.Feed(market, minute);
    }

    private void WarmUpIndicators()
    {
        // WarmUp returns how many indicators it could not warm: those bound to another instrument,
        // and those on a price field other than Last.
        var (wrongInstrument, unserved) = _indicators.WarmUp(
            _fullHistory.WarmupSamples, _fullHistory.WarmupInstrument);

        if (_fullHistory.WarmupSamples.Count > 0)
            _logger.Info(
                $"Indicator warm-up: {_fullHistory.WarmupSamples.Count} 1-minute samples of "
                + $"{_fullHistory.WarmupInstrument?.Symbol ?? "(no instrument)"}.");

        // Nothing was left cold, so there is nothing to warn about.
        if (wrongInstrument == 0 && unserved == 0) return;

        // On the one series the warm-up does have, only: passing it to an indicator on
        // another instrument or on a different price field would seed it with a value that
        // is not what it describes.
        var detail = new List<string>();
        if (wrongInstrument > 0)
            detail.Add($"{wrongInstrument} enabled against another instrument");
        if (unserved > 0)
            detail.Add($"{unserved} enabled on a price field the warm-up series cannot supply (only Last)");

        _logger.Warn(
            $"Indicator warm-up covers only {_fullHistory.WarmupInstrument?.Symbol ?? "(no instrument)"}.Last: "
            + $"{string.Join(", and ", detail)} were left cold rather than warmed with a value that is not theirs.");
    }

    private void BeginHistoryDay(DateOnly day)
    {
        // The visible history is cut through the new day first, even when a refresh will follow.
        History = _fullHistory.Through(day);
        // A refresh is needed only with a refresher and a known fetch day earlier than this day;
        // for example, history fetched for Monday and a step into Tuesday holds Tuesday's start.
        if (_refreshHistory is null || _historyFetchedFor is not { } fetched || day <= fetched) return;

        // Resets the attempt state, so the first poll starts a fresh request at once.
        _dayStartHeldFor = day;
        _historyRefresh = null;
        _historyRetryAt = DateTimeOffset.MinValue;
        _historyRefreshError = null;
    }

    private HistoryRefreshState PollHistoryRefresh(DateOnly day)
    {
        // A new attempt starts only when none is in flight and the retry wait has passed.
        if (_historyRefresh is null && _now >= _historyRetryAt)
        {
            // Copied to locals, so the background task does not read engine fields.
            var refresh = _refreshHistory;
            var token = _runToken;
            _historyRefresh = Task.Run(() => refresh(day, token), token);
        }

        if (_historyRefresh is { IsCompletedSuccessfully: true } fetched)
        {
            // Warm-up samples are dropped from the refreshed history, because indicators are
            // warmed only once at start.
            _fullHistory = fetched.Result with
            {
                WarmupSamples = Array.Empty<decimal>(),
                WarmupInstrument = null
            };
            _historyFetchedFor = day;
            _historyRefresh = null;
            History = _fullHistory.Through(day);
            _logger.Info(
                $"History brought up to {day:yyyy-MM-dd}: {_fullHistory.Coverage.DaysServed} of "
                + $"{_fullHistory.Coverage.DaysRequested} lookback days.");
            // The caller then clears the held day and runs OnDayStart.
            return HistoryRefreshState.Arrived;
        }

        // The attempt was faulted or cancelled: its message is kept, and the next attempt waits
        // one retry interval past this slice.
        if (_historyRefresh is { IsCompleted: true } failed)
        {
            var error = failed.Exception?.GetBaseException().Message ?? "the request was cancelled";
            // A repeated error with the same message is not logged again.
            if (error != _historyRefreshError)
                _logger.Warn(
                    $"Bringing the declared history up to {day:yyyy-MM-dd} failed: {error} "
                    + $"Trying again every {HistoryRetryInterval.TotalMinutes:0} minute(s); the strategy "
                    + "waits until it arrives.");

            _historyRefreshError = error;
            _historyRefresh = null;
            _historyRetryAt = _now + HistoryRetryInterval;
        }

        // Reached on failure and while still waiting. Once the day's session has opened the run
        // faults, so no session starts on a window a day short; before the open it keeps waiting.
        if (_calendar.IsTradingDay(day) && _now >= _calendar.SessionOpen(day))
        {
            const string code = "HistoryRefreshFailed";
            Fault(new RunRefusedException(
                code,
                $"The session of {day:yyyy-MM-dd} opened before the strategy's declared history could be "
                + $"brought up to that day ({_historyRefreshError ?? "the broker had not answered yet"}). The run "
                + "stopped rather than trade on a window a day short of what its backtest would use."));
            return HistoryRefreshState.Overdue;
        }

        return HistoryRefreshState.Waiting;
    }

    /// <summary>Runs a strategy callback and reports whether the run can carry on.</summary>
    private bool GuardStep(Action callback) => Guard(callback) && !Halted;

    /// <summary>Reports the run's state to its host, at most every <see cref="SnapshotInterval"/>. Then whether the run continues.</summary>
    private bool ReportSnapshot(MarketSlice<OptionMarket> slice)
    {
        // Example: with reports at 10:00:00.2 and a slice at 10:00:00.9, less than one second has
        // passed, so that slice is skipped.
        if (_snapshots is null || _now - _lastSnapshotAt < SnapshotInterval) return true;
        _lastSnapshotAt = _now;
        return Guard(() => _snapshots.Report(BuildSnapshot(slice.Market)));
    }

    /// <summary>Reports the underlying's price, at most every <see cref="UnderlyingInterval"/>. Then whether the run continues.</summary>
    private bool ReportUnderlying(MarketSlice<OptionMarket> slice)
    {
        // The interval check comes before the price check, so slices with no price do not advance
        // _lastUnderlyingAt.
        if (_onUnderlying is null || _now - _lastUnderlyingAt < UnderlyingInterval) return true;

        var price = slice.Market.Underlying;
        if (price <= 0) return true;         // no price is known yet, not "the underlying is worth nothing"

        _lastUnderlyingAt = _now;
        return Guard(() => _onUnderlying(_now, price));
    }

    private void ApplyReconciliation(
        BrokerPositionSnapshot snapshot,
        IStrategy strategy,
        IStrategyContext ctx)
    {
        // The engine's quantity for every position it holds, open or not, for comparison with the
        // broker's.
        var engine = _portfolio.Positions.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.Quantity);

        // The reconciler also gets the baseline, the instruments with resting orders, today's
        // trading day and the underlying's symbol; it returns settlements, assignments, deferrals
        // and unexplained differences.
        var result = PositionReconciler.Reconcile(
            engine,
            snapshot.Positions,
            _baseline,
            _provider.RestingOrderInstruments,
            _calendar.TradingDayOf(_now),
            _current?.UnderlyingInstrument.Symbol);

        // Deferred differences are only logged; they are looked at again with the next snapshot.
        foreach (var deferred in result.Deferred)
            _logger.Warn($"reconciliation deferred on {deferred.Symbol}: an order on it is still working, or filled and not booked yet.");

        // The correction's signed quantity is the negative of ClosedQuantity: a ClosedQuantity of
        // 3 books a fill of -3, and -2 books +2.
        foreach (var settlement in result.Settlements)
            BookCorrection(settlement.Instrument, -settlement.ClosedQuantity, snapshot.RecentForeignPrices, strategy, ctx,
                FillOrigin.Settlement);

        foreach (var assigned in result.Assignments)
        {
            BookCorrection(assigned.Option, -assigned.ClosedQuantity, snapshot.RecentForeignPrices, strategy, ctx,
                FillOrigin.Assignment);

            // The delivery is booked at the strike; an instrument that is not an option has no
            // strike, so the run faults and reconciliation stops here.
            if (assigned.Option is not OptionContract option)
            {
                Fault(new InvalidOperationException(
                    $"{assigned.Option.Symbol} was assigned but is not an option; cannot determine " +
                    $"the strike to book {assigned.DeliveredQuantity} {assigned.Delivered.Symbol} " +
                    "at. Refusing to book a fabricated price."));
                return;
            }

            BookCorrectionAt(assigned.Delivered, assigned.DeliveredQuantity, option.Strike, strategy, ctx,
                FillOrigin.Assignment);

            // Whether the option has expired as of today is passed in the notice to the strategy.
            var expired = ExpiryRule.HasExpired(assigned.Option, _calendar.TradingDayOf(_now));
            var notice = new AssignmentNotice(
                assigned.Option,
                assigned.ClosedQuantity,
                assigned.Delivered,
                assigned.DeliveredQuantity,
                expired);

            _logger.Warn($"{assigned.Option.Symbol} was assigned; {assigned.DeliveredQuantity} {assigned.Delivered.Symbol} delivered.");

            // A halted run still books the assignment but does not ask the strategy what to do.
            if (Halted) continue;
            // A throwing OnAssignment faults the run and stops the rest of reconciliation.
            if (!TryRun(() => strategy.OnAssignment(ctx, notice), out var action)) return;

            // Any other action leaves the delivered position open as booked.
            switch (action)
            {
                case AssignmentAction.Liquidate:
                    LiquidateDelivered(assigned, notice);
                    break;

                case AssignmentAction.HaltAndFlatten:
                    Fault(new InvalidOperationException(
                        $"{assigned.Option.Symbol} was assigned and the strategy asked to stop. " +
                        $"The run stops and closes nothing, so {assigned.DeliveredQuantity} "
                        + $"{assigned.Delivered.Symbol} stays open."));
                    return;
            }
        }

        // Reached only if no assignment ended reconciliation early; corrections booked above stay
        // booked even though the run now faults.
        if (result.Unexplained.Count > 0)
        {
            var detail = string.Join("; ", result.Unexplained.Select(
                d => $"{d.Instrument.Symbol}: engine {d.EngineQuantity}, broker {d.BrokerQuantity}"));
            Fault(new InvalidOperationException(
                "The account no longer matches this run's portfolio and the difference cannot be explained by " +
                $"settlement or assignment ({detail}). Stopping rather than trading against a portfolio that disagrees with the account."));
        }
    }

    private void LiquidateDelivered(AssignedPosition assigned, AssignmentNotice notice)
    {
        // The delivered position is closed at market with a net price of 0: 100 delivered gives
        // Sell 100, and -100 gives Buy 100.
        var liquidation = Order.Create(
            [new OrderLeg(assigned.Delivered, assigned.DeliveredQuantity > 0 ? Side.Sell : Side.Buy, Math.Abs(assigned.DeliveredQuantity))],
            0m,
            OrderType.Market);

        // Recorded so that shutdown triage and snapshots can describe the order.
        _ordersById[liquidation.Id] = liquidation;
        if (_approvals is null)
            _provider.Submit(liquidation);
        else
        {
            _approvals.Liquidate(liquidation, HeldByInstrument(), _current);
            _approvals.Seal();
        }

        // A warning is logged only when LiquidateNote has something to say.
        var note = LiquidateNote.For(notice, _portfolio.Positions.Values, _provider.RestingOrderInstruments);
        if (note is not null) _logger.Warn(note);
    }

    /// <summary>
    /// A settlement or assignment fill the strategy did not direct. It goes through the normal delivery
    /// path, so the strategy's own book and the run's record both reflect what the account did.
    /// </summary>
    private void BookCorrection(IInstrument instrument, int signedQuantity,
        IReadOnlyDictionary<IInstrument, decimal> prices, IStrategy strategy, IStrategyContext ctx,
        FillOrigin origin)
    {
        decimal price;
        // The broker's price is used when there is one. The estimate reads Current, which throws
        // before the first slice and so faults reconciliation through the caller's TryRun.
        if (prices.TryGetValue(instrument, out var brokerPrice)) price = brokerPrice;
        else
        {
            // No broker price to book it at: intrinsic value at the current underlying is an
            // estimate, and it is logged as one.
            price = SettlementPricing.Intrinsic(instrument, Current.Underlying);
            _logger.Warn($"no broker price for {instrument.Symbol}; booking it at an estimated " +
                         $"intrinsic value of {price}.");
        }

        BookCorrectionAt(instrument, signedQuantity, price, strategy, ctx, origin);
    }

    private void BookCorrectionAt(IInstrument instrument, int signedQuantity, decimal price,
        IStrategy strategy, IStrategyContext ctx, FillOrigin origin)
    {
        // A new fill id, stamped at the current slice time, with zero commission; NetPrice is
        // quantity × price, so 100 delivered at a 450 strike gives 45,000.
        var correction = new Fill(
            Guid.NewGuid(), _now, [new LegFill(instrument, signedQuantity, price)],
            NetPrice: signedQuantity * price, Commission: 0m) { Origin = origin };
        // Goes through DeliverFill, so the portfolio, the fill list, the host and the strategy all
        // see the correction.
        DeliverFill(correction, strategy, ctx);
    }

    /// <summary>Runs a strategy callback unless the run is itself tearing down, in which case a callback failure must not mask shutdown.</summary>
    private bool Guard(Action callback)
    {
        // During shutdown the callback is skipped and treated as a success.
        if (_shuttingDown) return true;
        return TryRun(callback);
    }

    private bool TryRun(Action callback)
    {
        try
        {
            // Approvals are settled after each successful callback, so orders it placed are sealed
            // and their queued statuses reported before the next step.
            callback();
            SettleApprovals();
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not a fault: it propagates to the stream loop, which ends quietly
            // and shuts down.
            throw;
        }
        catch (Exception exception)
        {
            // Any other exception faults the run, and the caller stops on the false result.
            Fault(exception);
            return false;
        }
    }

    /// <summary>
    /// The same as TryRun, but it returns the callback's value; on failure the value is the
    /// default.
    /// </summary>
    private bool TryRun<T>(Func<T> callback, out T result)
    {
        try
        {
            result = callback();
            SettleApprovals();
            return true;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            result = default;
            Fault(exception);
            return false;
        }
    }

    private void SettleApprovals()
    {
        if (_approvals is null) return;

        _approvals.Seal();
        ReportEngineStatuses();
    }

    private void ReportEngineStatuses()
    {
        // Re-entrancy guard: reporting a status can call the strategy and reach TryRun again,
        // which lands back here. The outer loop drains whatever was queued meanwhile.
        if (_reportingEngineStatuses) return;

        _reportingEngineStatuses = true;
        try
        {
            while (_engineStatuses.TryDequeue(out var update))
                _reportStatus?.Invoke(update);
        }
        finally
        {
            // Cleared in finally, so a throwing report cannot leave reporting stuck off.
            _reportingEngineStatuses = false;
        }
    }

    /// <summary>
    /// Compare-exchange keeps the first exception even if two callers fault at once.
    /// </summary>
    private void Fault(Exception ex) => Interlocked.CompareExchange(ref _fault, ex, null);

    private async Task ShutdownAsync()
    {
        // Set first, so every callback from here on reports without calling the strategy.
        _shuttingDown = true;
        _provider.BookWithoutWaiting();

        try
        {
            // Approvals are withdrawn on every path, before any cancel or close.
            WithdrawApprovals();

            // A faulted or halted run with no close-out requested triages its book and stops here.
            if (_fault is not null || Halted)
            {
                // A faulted or halted run leaves its book unless the host asked to close out on stop.
                if (_stopRequest?.FlattenOnStop != true)
                {
                    await LeaveBookAsync();
                    return;
                }
            }

            // Reached after a clean finish, or after a fault or halt with close-out requested:
            // every working order is cancelled before anything is closed.
            _provider.CancelWorkingOrders();
            if (!await DrainUntilAsync(() => _provider.GetOpenOrders().Count == 0))
                _logger.Error(
                    $"{_provider.GetOpenOrders().Count} order(s) did not confirm cancellation " +
                    "within the shutdown window; check the broker for working orders.");

            if (_stopRequest?.FlattenOnStop != true)
            {
                // No close-out asked for: nothing is submitted.
                if (_fault is not null || Halted) await LeaveBookAsync();
                return;
            }

            await FlattenOnStopAsync();
        }
        catch (Exception e)
        {
            // Shutdown errors are logged rather than thrown, so RunAsync still disposes the
            // provider and rethrows the run's own fault.
            _logger.Error($"Shutdown sequence failed: {e.Message}");
        }
        finally
        {
            // The final snapshot is reported on every path through shutdown.
            ReportFinalSnapshot();
        }
    }

    /// <summary>
    /// The stop-the-run close-out: submit one market order per open position and wait, bounded
    /// by the shutdown window, for the account to confirm flat. Reached only when the host
    /// asked to close out on stop.
    /// </summary>
    private async Task FlattenOnStopAsync()
    {
        var faulted = _fault is not null;
        // Open positions are listed once; each gets one market order.
        var open = _portfolio.Positions.Values.Where(p => p.IsOpen).ToList();
        if (open.Count == 0) return;

        // A halt without a fault is the strategy's own choice and is logged as a warning; faults
        // and stop requests are logged as errors.
        if (!faulted && Halted)
            _logger.Warn($"The strategy stopped itself holding {open.Count} open position(s). Closing them at market.");
        else
            _logger.Error(faulted
                ? $"Run faulted holding {open.Count} open position(s): {_fault.Message} Closing them at market."
                : $"Stop requested with {open.Count} open position(s). Closing them at market.");

        foreach (var position in open) FlattenOne(position);

        // Counts as flat only once fills have closed every position in the book.
        if (await DrainUntilAsync(() => _portfolio.Positions.Values.All(p => !p.IsOpen)))
            _logger.Info("Shutdown left the account flat.");
        else
            _logger.Error("Shutdown could NOT confirm the account is flat. Open exposure remains: " +
                string.Join(", ", _portfolio.Positions.Values.Where(p => p.IsOpen)
                    .Select(p => $"{p.Instrument.Symbol} x{p.Quantity}")));
    }

    private void WithdrawApprovals()
    {
        if (_approvals is null) return;

        // A failing withdrawal is logged, and the unsent orders are still rejected.
        ReportDuringShutdown(_approvals.WithdrawAll, "the withdrawal of waiting approvals");
        _approvals.RejectUnsent();
        // Reports the statuses the rejections queued; during shutdown _reportStatus no longer
        // calls the strategy.
        ReportEngineStatuses();
    }

    /// <summary>
    /// The settlement of a faulted or halted run: cancel every order that would open new exposure, then leave the
    /// resting orders that only close it working at the broker (<see cref="ShutdownTriage"/>).
    /// </summary>
    private async Task LeaveBookAsync()
    {
        var kept = new List<string>();
        var unconfirmed = new Dictionary<Guid, string>();
        string unfinished = null;
        try
        {
            // Pending events are processed first, so triage sees the latest fills and open orders.
            _provider.ProcessPending();
            KeepClosingOrdersCancelTheRest(kept, unconfirmed);

            // Waits only on the cancelled ids; each poll drops those that are no longer open, so
            // kept closing orders do not hold the wait up.
            if (unconfirmed.Count > 0 && !await DrainUntilAsync(() =>
            {
                var open = _provider.GetOpenOrders().Select(t => t.OrderId).ToHashSet();
                foreach (var id in unconfirmed.Keys.Where(id => !open.Contains(id)).ToList()) unconfirmed.Remove(id);
                return unconfirmed.Count == 0;
            }))
                _logger.Error(
                    $"{unconfirmed.Count} opening order(s) did not confirm cancellation within the " +
                    "shutdown window; check the broker for working orders.");
        }
        catch (Exception e)
        {
            // The error text goes into the alert, and the exception then carries on to
            // ShutdownAsync, which logs it.
            unfinished = e.Message;
            throw;
        }
        finally
        {
            // The alert is raised on every path, listing kept orders and cancellations not yet
            // confirmed.
            Alert([.. kept, .. unconfirmed.Values.Select(o => $"{o} (cancel not confirmed)")], unfinished);
        }
    }

    private void KeepClosingOrdersCancelTheRest(List<string> kept, Dictionary<Guid, string> unconfirmed)
    {
        // Held quantities change as orders are kept, so each order is judged against what earlier
        // kept orders leave.
        var held = HeldByInstrument();

        // Stop orders first, so a protective stop keeps its claim on the position.
        foreach (var ticket in _provider.GetOpenOrders().OrderBy(t =>
                     _ordersById.TryGetValue(t.OrderId, out var o) && o.Type is OrderType.Stop or OrderType.StopLimit ? 0 : 1).ToList())
        {
            var known = _ordersById.TryGetValue(ticket.OrderId, out var order);
            // An order with no record cannot be classified, so it is cancelled.
            if (known && ShutdownTriage.ClosesOnly(order, held))
            {
                // Counting it keeps the next order from competing with it for the same position.
                foreach (var leg in order.Legs) held[leg.Instrument] += leg.SignedQuantity;
                // Example: long 2 with a kept stop selling 2 leaves held at 0, and any later sell
                // order is judged against 0.
                kept.Add(Describe(order));
                continue;
            }

            // A cancel that throws is logged, and that order goes in neither list, so the alert
            // does not show it.
            try
            {
                _provider.Cancel(ticket);
                unconfirmed[ticket.OrderId] = known ? Describe(order) : $"order {ticket.OrderId}";
            }
            catch (Exception e)
            {
                _logger.Error($"Could not cancel order {ticket.OrderId}: {e.Message}");
            }
        }
    }

    private void Alert(IReadOnlyList<string> working, string unfinished)
    {
        var left = _portfolio.Positions.Values.Where(p => p.IsOpen)
            .Select(p => $"{p.Instrument.Symbol} x{p.Quantity}").ToList();
        // Nothing open and nothing working means no alert.
        if (left.Count == 0 && working.Count == 0) return;

        var faulted = _fault is not null;
        // A fault takes precedence over a halt in the reason and in the alert kind.
        var reason = faulted ? "a fault: " + _fault.Message : "the strategy halted: " + _haltReason;
        var message = $"The run stopped ({reason}) and closed nothing. " +
                      $"Open positions: {Listed(left)}. " +
                      $"Orders left working at the broker: {Listed(working)}" +
                      (unfinished is null ? ". " : " (the check of working orders did not finish: " + unfinished + "). ") +
                      "If the connection to the broker dropped, working orders may still be at the broker. Check your broker. " +
                      "To start a new run, first deal with the orders left at your broker.";
        _logger.Error(message);

        var alert = new LiveAlert(faulted ? LiveAlertReason.Fault : LiveAlertReason.Halt, message, left, working);
        // The host's alert handler runs guarded, so its failure is only logged.
        ReportDuringShutdown(() => _onAlert?.Invoke(alert), "the shutdown alert");
    }

    private static string Listed(IReadOnlyList<string> items) => items.Count == 0 ? "none" : string.Join(", ", items);

    /// <summary>A short description of an order for the shutdown alert.</summary>
    private static string Describe(Order order) =>
        string.Join(" / ", order.Legs.Select(l => $"{l.Side} {l.Quantity} {l.Instrument.Symbol}"));

    private void ReportFinalSnapshot()
    {
        // A run that ended before its first slice has no market, so it reports no final snapshot.
        if (_snapshots is null || _current is null) return;
        ReportDuringShutdown(
            () => _snapshots.Report(BuildSnapshot(_current)),
            "the final snapshot");
    }

    private void FlattenOne(IPosition position)
    {
        try
        {
            // Example: long 3 gives Sell 3; short 2 gives Buy 2.
            var side = position.Quantity > 0 ? Side.Sell : Side.Buy;
            var leg = new OrderLeg(position.Instrument, side, Math.Abs(position.Quantity));
            // Sent straight to the provider, not through the approval desk, which was withdrawn
            // earlier.
            _provider.Submit(Order.Create([leg], 0m, OrderType.Market));
        }
        catch (Exception e)
        {
            // One failed submit is logged and does not stop the positions after it.
            _logger.Error($"Could not close {position.Instrument.Symbol} x{position.Quantity}: {e.Message}");
        }
    }

    /// <summary>
    /// Polls until the condition holds or _shutdownTimeout elapses. The condition is checked before
    /// the timeout, so a success on the last poll still counts.
    /// </summary>
    private async Task<bool> DrainUntilAsync(Func<bool> done)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();

        while (true)
        {
            // Each poll processes provider events first, so fills and cancellations can arrive
            // between checks.
            _provider.ProcessPending();

            if (done()) return true;
            if (clock.Elapsed >= _shutdownTimeout) return false;

            // A 25 ms pause between polls; at the 15-second default that is roughly 600 polls at
            // most.
            await Task.Delay(TimeSpan.FromMilliseconds(25));
        }
    }

    private enum HistoryRefreshState { Waiting, Arrived, Overdue }
    /// <summary>
    /// A failed history refresh is retried one minute of slice time later.
    /// </summary>
    private static readonly TimeSpan HistoryRetryInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Host snapshots go out at most once a second.
    /// </summary>
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// The underlying's price is reported at most every five seconds.
    /// </summary>
    private static readonly TimeSpan UnderlyingInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns true (and sets the last-run timestamp) if the cadence should fire now;
    /// returns false otherwise.
    /// </summary>
    private static bool IsCadenceDue(ref DateTimeOffset? last, DateTimeOffset now, TimeSpan interval)
    {
        // The first call always fires, and it stamps the time of the call.
        if (last is null || now - last.Value >= interval)
        {
            last = now;
            return true;
        }

        return false;
    }
}
