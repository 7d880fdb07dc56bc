using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Channels;
using ElsaLor.Contracts;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Live.InteractiveBrokers.Client;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers.Execution;

// Live implementation of IExecutionProvider over the IBKR TWS API. Each
// engine order is one IBKR order: a "BAG" combo for a multi-leg ticket, or
// the leg's own contract for a single-leg one. The engine's "one iron condor
// = one position" invariant is the whole reason combos exist: an IBKR-native
// combo fills atomically, while four separate orders would leak through the
// position cap when they fill at different times.
//
// Every piece of mutable state lives on the engine thread. IB API callbacks
// (native client threads, or the fake transport in tests) only ever enqueue a
// message; the engine drains them via ProcessPending, so the Order's FSM,
// _byIbkrId, and event raises all happen on one thread.
public sealed class IbkrExecutionProvider : ILiveExecutionProvider, IDisposable
{
    // A wire round trip that hangs should fail at the run boundary with a
    // diagnosable error, not park the engine thread on the next order.
    static readonly TimeSpan ResolveTimeout = TimeSpan.FromSeconds(15);

    // A position answer that never lands must not park the engine thread: the
    // snapshot is best-effort, and the next day boundary or foreign execution
    // asks again.
    static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(15);

    // IBKR reports a fill's commission a moment after the execution itself.
    // A fill whose every execution is already priced books as soon as it is
    // complete; one that is not waits for the last commission, but only this
    // long, and books what it priced otherwise.
    internal static readonly TimeSpan CommissionWait = TimeSpan.FromSeconds(3);
    readonly ITwsClient _tws;
    readonly OptionUnderlying _underlying;
    readonly TimeProvider _clock;
    readonly Action<string> _warn;
    readonly string? _account;
    readonly string _brokerName;
    readonly CancellationToken _runToken;
    bool _bookWithoutWaiting;

    readonly Dictionary<OptionContract, ResolvedContract> _contracts = [];
    ResolvedContract? _equityContract;
    readonly Dictionary<int, MarketRule> _rules = [];

    sealed class Live
    {
        public required Order Order { get; set; }
        public required OrderTicket Ticket { get; init; }
        public required IReadOnlyDictionary<int, IInstrument> InstrumentByConId { get; init; }
        public required IReadOnlySet<int> ExpectedConIds { get; init; }
        public required IReadOnlyDictionary<int, int> QuantityByConId { get; init; }
        public required WireContract Contract { get; init; }
        public required OrderLeg? SingleLeg { get; init; }
        public required IReadOnlyList<MarketRule> Rules { get; init; }
        public string? LastMessage { get; set; }
        public Dictionary<(int Leg, string ExecId), ExecDetailMsg> Execs { get; } = new();
        public HashSet<string> ExecIds { get; } = new();
        public Dictionary<string, decimal> CommissionByExecId { get; } = new();
        /// <summary>
        /// Sums over the current executions only. A commission for a superseded exec id stays in
        /// the map but drops out of the total.
        /// </summary>
        public decimal Commission => Execs.Values.Sum(e => CommissionByExecId.GetValueOrDefault(e.ExecId));
        public DateTimeOffset? EndedAt { get; set; }
        public decimal ReportedFilled { get; set; }
        public bool FilledSeen { get; set; }
        public bool Emitted { get; set; }
        public bool CancelRequested { get; set; }
        // True once TWS has emitted at least one orderStatus for this order.
        public bool WireStatusSeen { get; set; }
        // True once the order has no live wire record (Canceled or Rejected,
        // by status or by a rejecting error).
        public bool Terminal { get; set; }
    }

    readonly Dictionary<int, Live> _byIbkrId = new();
    readonly Dictionary<Guid, int> _ibkrIdByGuid = new();
    readonly Dictionary<int, Live> _booked = new(); // terminal orders' executions may still correct
    readonly Dictionary<string, (Live Live, ExecDetailMsg Exec)> _byExecId = new();
    readonly List<OrderTicket> _open = [];
    readonly ConcurrentQueue<Action> _queue = new();
    bool _disposed;
    // 1 while a position snapshot is in flight; one account's answer
    // describes all of it.
    int _snapshotInFlight;

    // Errors under request ids from here up that match no order are not
    // order errors and are not warned about.
    const int RequestIdBase = 1_000_000;

    // Prices of executions for orders this run does not track, parked on the
    // engine thread and claimed as a batch by the next position snapshot.
    ConcurrentDictionary<IInstrument, decimal> _foreignPrices = new();

    public IbkrExecutionProvider(
        ITwsClient tws,
        OptionUnderlying underlying,
        TimeProvider clock,
        Action<string>? warn = null,
        string? account = null,
        CancellationToken runToken = default,
        string brokerName = "IBKR")
    {
        _tws = tws; _underlying = underlying; _clock = clock;
        _warn = warn ?? (static _ => { });
        // An empty or whitespace account means no account is set on orders and positions are not
        // filtered.
        _account = string.IsNullOrWhiteSpace(account) ? null : account;
        _runToken = runToken;
        _brokerName = brokerName;
        // The handlers are kept in fields so Dispose can detach exactly these delegates. Each one
        // only enqueues, so the handler itself runs on the engine thread.
        _tws.OrderStatus += _onOrderStatus = m => _queue.Enqueue(() => OnOrderStatus(m));
        _tws.ExecDetail += _onExecDetail = m => _queue.Enqueue(() => OnExecDetail(m));
        _tws.Commission += _onCommission = m => _queue.Enqueue(() => OnCommission(m));
        _tws.OpenOrder += _onOpenOrder = m => _queue.Enqueue(() => OnOpenOrder(m));
        _tws.Error += _onError = e => _queue.Enqueue(() => OnError(e));
        // A dead transport strands every order and event subscription.
        _tws.ConnectionClosed += _onConnectionClosed = () => Faulted?.Invoke(
            new InvalidOperationException($"The {_brokerName} connection dropped; the run can no longer manage "
                                          + "its orders."));
    }

    readonly Action<OrderStatusMsg>? _onOrderStatus;
    readonly Action<ExecDetailMsg>? _onExecDetail;
    readonly Action<CommissionMsg>? _onCommission;
    readonly Action<OpenOrderMsg>? _onOpenOrder;
    readonly Action? _onConnectionClosed;
    readonly Action<TwsError>? _onError;

    public event Action<Fill>? OrderFilled;
    public event Action<OrderStatusUpdate>? OrderStatusChanged;
    public event Action<Exception>? Faulted;
    public event Action<BrokerExecution>? ExecutionReported;
    public event Action<BrokerPositionSnapshot>? PositionSnapshotReceived;

    internal void RaiseFault(Exception ex) => Faulted?.Invoke(ex);

    internal int? PnlSubscriptionReqId { get; set; }

    public IReadOnlyList<OrderTicket> GetOpenOrders() => _open.ToList();

    // A live record is still waiting on the wire unless it has been both
    // reported and settled. A Filled status or an execution means IBKR never
    // sent the status that would have settled it.
    static bool InFlight(Live l) => !l.Emitted
        && (l.FilledSeen || l.Execs.Count > 0
            || l.Ticket.Status is OrderStatus.Submitted or OrderStatus.PartiallyFilled);

    /// <summary>
    /// Only records still waiting on the wire contribute their instruments. Booked and retired ones
    /// are already in _booked.
    /// </summary>
    public IReadOnlyCollection<IInstrument> RestingOrderInstruments =>
        _byIbkrId.Values.Where(InFlight).SelectMany(l => l.InstrumentByConId.Values).ToHashSet();

    public OrderTicket Submit(Order order)
    {
        // Once disposed, the provider no longer hears callbacks, so an order placed now could
        // never be tracked.
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Refuse before allocating an IBKR order id and queueing phantom open-order
        // state against a dead broker.
        if (!_tws.IsConnected)
            throw new InvalidOperationException($"Cannot submit an order: the {_brokerName} connection is down.");
        // One leg or many, every order leaves the engine the same way: a BAG
        // combo, or a single-leg order on the leg's own contract.
        var single = order.Legs.Count == 1 ? order.Legs[0] : null;
        Dictionary<int, IInstrument> instrumentByCon;
        Dictionary<int, int> qtyByCon;
        IReadOnlyList<MarketRule> rules;
        WireOrder wire;
        WireContract wireContract;
        if (single is { Instrument: EquityInstrument shares })
        {
            var cr = ResolveEquity();
            instrumentByCon = new() { [cr.ConId] = shares };
            qtyByCon = new() { [cr.ConId] = single.Quantity };
            rules = [];
            wire = BuildOrder(order, rules, single);
            wireContract = IbkrContractMapper.EquityOrderContract(_underlying, cr.ConId);
        }
        else
        {
            // Resolve every listed leg. A ratio above one reaches TWS
            // unchanged; whether the broker accepts it is its call.
            var legConIds = new List<(OrderLeg Leg, int ConId)>(order.Legs.Count);
            instrumentByCon = new(order.Legs.Count);
            qtyByCon = new(order.Legs.Count);
            var legRules = new List<MarketRule>(order.Legs.Count);
            foreach (var leg in order.Legs)
            {
                var oc = (OptionContract)leg.Instrument;
                var cr = Resolve(oc);
                legRules.Add(RuleFor(cr));
                legConIds.Add((leg, cr.ConId));
                instrumentByCon[cr.ConId] = leg.Instrument;
                qtyByCon[cr.ConId] = leg.Quantity;
            }
            rules = legRules;
            wire = BuildOrder(order, rules, single);
            wireContract = single is null
                ? IbkrContractMapper.BagContract(_underlying, legConIds)
                : IbkrContractMapper.ToIbContract(_underlying, (OptionContract)single.Instrument, legConIds[0].ConId);
        }

        var id = _tws.NextOrderId();
        var ticket = new OrderTicket(order.Id);
        _byIbkrId[id] = new Live
        {
            Order = order, Ticket = ticket,
            InstrumentByConId = instrumentByCon,
            ExpectedConIds = instrumentByCon.Keys.ToHashSet(),
            QuantityByConId = qtyByCon,
            Contract = wireContract, SingleLeg = single, Rules = rules
        };
        // Both maps are filled before PlaceOrder. Any reply drained later finds the id, and Cancel
        // or Modify can find it by the engine's order id.
        _ibkrIdByGuid[order.Id] = id;
        _open.Add(ticket);
        _tws.PlaceOrder(id, wireContract, wire);
        // Set after PlaceOrder, so a throwing PlaceOrder leaves the ticket at its initial status.
        ticket.SetStatus(OrderStatus.Submitted);
        return ticket;
    }

    ResolvedContract Resolve(OptionContract oc)
    {
        if (_contracts.TryGetValue(oc, out var cached)) return cached;
        // ResolveWire bounds this round trip by the run token and a timeout.
        var resolved = ResolveWire(IbkrContractMapper.ToIbContract(_underlying, oc), oc.Symbol);
        // Resolved contracts are cached per option for the run, so each leg costs one round trip
        // at most.
        _contracts[oc] = resolved;
        return resolved;
    }

    ResolvedContract ResolveEquity() =>
        _equityContract ??= ResolveWire(IbkrContractMapper.EquityOrderContract(_underlying), _underlying.Symbol);

    // Resolution runs inside Submit on the engine thread; bounding the round
    // trip turns a hung gateway into a run-ending error instead of a parked
    // engine thread.
    ResolvedContract ResolveWire(WireContract contract, string symbolForError)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_runToken);
        timeout.CancelAfter(ResolveTimeout);
        try { return _tws.ResolveContractAsync(contract, timeout.Token).GetAwaiter().GetResult(); }
        catch (OperationCanceledException) when (!_runToken.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"{_brokerName} did not resolve {symbolForError} within "
                + $"{ResolveTimeout.TotalSeconds:F0}s.");
        }
    }

    MarketRule RuleFor(ResolvedContract c)
    {
        if (c.MarketRuleId is not { } id) return MarketRule.None;
        if (_rules.TryGetValue(id, out var rule)) return rule;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_runToken);
        timeout.CancelAfter(ResolveTimeout);
        try { rule = _tws.ReqMarketRuleAsync(id, timeout.Token).GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is not OperationCanceledException || !_runToken.IsCancellationRequested)
        {
            _warn($"{_brokerName} did not return market rule {id} ({ex.Message}). Prices will be "
                + "sent unrounded for the rest of the run and may be refused as off-tick.");
            rule = MarketRule.None;
        }

        // The fallback is cached too, so a failed rule is not asked for again this run.
        _rules[id] = rule;
        return rule;
    }

    public void Cancel(OrderTicket ticket)
    {
        // An unknown ticket is ignored. A known one is cancelled even after booking, because the
        // cancel still goes to the wire.
        if (_disposed) return;
        if (!_ibkrIdByGuid.TryGetValue(ticket.OrderId, out var id)) return;
        if (_byIbkrId.TryGetValue(id, out var live)) live.CancelRequested = true;
        _tws.CancelOrder(id);
    }

    // The session is closing: pull every order still working so it cannot
    // open exposure the next run will not net.
    public void CancelWorkingOrders()
    {
        if (_disposed) return;
        foreach (var live in _byIbkrId.Values.Where(
                     l => l.Ticket.Status is OrderStatus.Submitted or OrderStatus.PartiallyFilled).ToList())
            Cancel(live.Ticket);
    }

    public Order? Modify(OrderTicket ticket, decimal newNetLimit)
    {
        if (_disposed) return null;
        if (!_ibkrIdByGuid.TryGetValue(ticket.OrderId, out var id)) return null;
        if (!_byIbkrId.TryGetValue(id, out var live)) return null;
        // After a cancel request, a reprice would resubmit an order that is on its way out.
        if (live.CancelRequested) return null; // a cancel crossed this reprice in flight
        if (ticket.Status is not (OrderStatus.Submitted or OrderStatus.PartiallyFilled)) return null;
        if (live.Order.Type != OrderType.Limit)
            throw new InvalidOperationException(
                $"Only a Limit order can be repriced; this order is {live.Order.Type}.");

        // The engine holds the order's net limit; BuildOrder turns it into the
        // wire price and rounds it to the tick. A BAG carries the signed net; a
        // single-leg order carries the absolute per-unit price, with Buy/Sell
        // stating the direction. PlaceOrder on a live id is a modification, so
        // the order keeps its place in the queue instead of losing priority to
        // a cancel and a fresh submit.
        live.Order = live.Order.WithNetLimit(newNetLimit);
        // The same id, contract and rules as the original, so the wire sees a change to the
        // existing order.
        _tws.PlaceOrder(id, live.Contract, BuildOrder(live.Order, live.Rules, live.SingleLeg));
        return live.Order;
    }

    // Asks the broker for the account's positions. The answer is handed to the
    // engine thread through the queue, because its consumers touch the
    // engine's book.
    public void RequestPositionSnapshot()
    {
        // The answer describes the whole account: a second request while one
        // is out adds nothing.
        if (Interlocked.CompareExchange(ref _snapshotInFlight, 1, 0) != 0) return;
        _ = RunPositionSnapshotAsync();
    }

    async Task RunPositionSnapshotAsync()
    {
        try
        {
            // Rows for other accounts are dropped only when an account was configured. Flat rows
            // and rows the mapper cannot turn into an instrument are dropped too.
            var positions = (await RequestRowsAsync())
                .Where(r => _account == null || r.Account == _account)
                .Where(r => r.Quantity != 0)
                .Select(ToBrokerPosition)
                .OfType<BrokerPosition>()
                .ToList();
            var snapshot = new BrokerPositionSnapshot(positions, ClaimForeignPrices(positions));
            // Raised through the queue so subscribers run on the engine thread like every other
            // event.
            _queue.Enqueue(() => PositionSnapshotReceived?.Invoke(snapshot));
        }
        catch (Exception ex)
        {
            _warn($"position snapshot failed: {ex.Message}. Reconciliation will retry at the "
                  + "next day boundary or foreign execution.");
        }
        finally { Volatile.Write(ref _snapshotInFlight, 0); }
    }

    async Task<IReadOnlyList<PositionInfo>> RequestRowsAsync()
    {
        // The timeout runs on the injected clock, so a fake TimeProvider controls when the
        // position request gives up.
        using var timeout = new CancellationTokenSource(SnapshotTimeout, _clock);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_runToken, timeout.Token);
        try { return await _tws.GetPositionsAsync(cts.Token); }
        catch (OperationCanceledException) when (!_runToken.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"{_brokerName} did not answer the position request within {SnapshotTimeout.TotalSeconds:F0}s");
        }
    }

    // Takes the parked foreign prices as a batch for this snapshot. Those
    // whose instrument the snapshot holds are parked again for the next one.
    IReadOnlyDictionary<IInstrument, decimal> ClaimForeignPrices(
        IReadOnlyList<BrokerPosition> positions)
    {
        // Swaps in an empty dictionary atomically. Prices parked by the engine thread from here on
        // land in the new one, so none are lost or counted twice.
        var all = Interlocked.Exchange(ref _foreignPrices, new());
        var claimed = positions.Select(p => p.Instrument).ToHashSet();
        // Reads the new dictionary fresh rather than holding the one just created. It may already
        // hold prices parked after the swap, and TryAdd keeps those newer prices over the
        // re-parked ones.
        var foreign = Volatile.Read(in _foreignPrices);
        foreach (var (instrument, price) in all)
            if (claimed.Contains(instrument)) foreign.TryAdd(instrument, price);
        // Returns every claimed price, including those just parked again. The snapshot sees all of
        // them, and instruments still held stay available to the next snapshot.
        return all;
    }

    BrokerPosition? ToBrokerPosition(PositionInfo p)
    {
        var instrument = IbkrInstrumentMapper.Map("position",
            new(p.SecType, p.Symbol, p.TradingClass, p.LastTradeDate, p.Strike, p.Right),
            _underlying, _warn);
        // The position quantity is truncated to an int.
        return instrument is null ? null : new BrokerPosition(instrument, (int)p.Quantity);
    }

    // ---- engine thread: drain inbound messages ----

    public void ProcessPending()
    {
        if (_disposed) return;
        while (_queue.TryDequeue(out var act)) act();
        // Completion is swept every turn, not only after an execution: a fill
        // waiting on its commissions books once they land or the wait runs out.
        foreach (var live in _byIbkrId.Values.ToList()) TryEmitFill(live);
        // Booked entries move to _booked so late executions and commissions still resolve, while
        // RestingOrderInstruments and CancelWorkingOrders stop seeing them.
        foreach (var id in _byIbkrId.Where(kv => kv.Value.Emitted).Select(kv => kv.Key).ToList())
        {
            _booked[id] = _byIbkrId[id];
            _byIbkrId.Remove(id);
        }
    }

    public void BookWithoutWaiting() => _bookWithoutWaiting = true;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_onOrderStatus is not null) _tws.OrderStatus -= _onOrderStatus;
        if (_onExecDetail is not null) _tws.ExecDetail -= _onExecDetail;
        if (_onCommission is not null) _tws.Commission -= _onCommission;
        if (_onOpenOrder is not null) _tws.OpenOrder -= _onOpenOrder;
        if (_onError is not null) _tws.Error -= _onError;
        if (_onConnectionClosed is not null) _tws.ConnectionClosed -= _onConnectionClosed;
    }

    // ---- callback handlers (run on engine thread) ----

    // Maps TWS's orderStatus strings. "Inactive" counts as a rejection.
    // PendingCancel stays unmapped: a cancel is not acknowledged until
    // ApiCancelled or Cancelled arrives.
    static OrderStatus? MapStatus(string s) => s switch
    {
        "PendingSubmit" or "PreSubmitted" or "Submitted" => OrderStatus.Submitted,
        "PartiallyFilled" => OrderStatus.PartiallyFilled,
        "Filled" => OrderStatus.Filled,
        "ApiCancelled" or "Cancelled" => OrderStatus.Cancelled,
        "Inactive" => OrderStatus.Rejected,
        _ => null,
    };

    void OnOrderStatus(OrderStatusMsg m)
    {
        if (!_byIbkrId.TryGetValue(m.OrderId, out var live))
        {
            _warn($"orderStatus for unknown {_brokerName} order {m.OrderId}; dropping.");
            return;
        }

        // A partial fill on an order still working is not booked until the
        // order ends; warn once per newly filled amount so the gap between the
        // account and the run's positions is visible.
        if (MapStatus(m.Status) is OrderStatus.Submitted or OrderStatus.PartiallyFilled
            && m.Remaining > 0 && m.Filled > live.ReportedFilled)
        {
            live.ReportedFilled = m.Filled;
            _warn($"{_brokerName} order {m.OrderId} has filled {m.Filled:0.##} of {m.Filled + m.Remaining:0.##} "
                  + "and is still working. The run books the fill when the order fills in full or ends; "
                  + "until then the account holds what filled, and the run's positions do not show it.");
        }

        // A repeat of the ticket's current status is dropped only after the first wire status. The
        // first one always raises an event, even when it matches the Working set by Submit.
        if (MapStatus(m.Status) is not { } status || (status == live.Ticket.Status && live.WireStatusSeen)) return;
        var wasTerminal = live.Terminal;
        live.WireStatusSeen = true;
        live.Ticket.SetStatus(status);
        OrderStatusChanged?.Invoke(new OrderStatusUpdate(live.Order.Id, status, _clock.GetUtcNow()));

        if (status is OrderStatus.Rejected or OrderStatus.Cancelled)
        {
            _open.Remove(live.Ticket);
            live.Terminal = true;
        }

        // Warns once. A rejection arriving after an error already ended the order is not warned
        // again.
        if (status == OrderStatus.Rejected && !wasTerminal)
            _warn($"{_brokerName} rejected order {m.OrderId} (status {m.Status}): "
                  + (live.LastMessage ?? "no reason given"));

        // Set after the event so the status change is published before any booking. The booking
        // itself waits for TryEmitFill.
        if (status == OrderStatus.Filled) live.FilledSeen = true;
        // The fill is NOT emitted inside the status handler: the turn's
        // execDetails may still be in flight behind it. TryEmitFill books it
        // once every leg's executions add up.
    }

    void OnExecDetail(ExecDetailMsg m)
    {
        // Booked orders are still searched, so a late execution for them counts as a correction
        // rather than as foreign.
        if (!_byIbkrId.TryGetValue(m.OrderId, out var live) && !_booked.TryGetValue(m.OrderId, out live))
        {
            OnForeignExecDetail(m);
            return;
        }

        // IBKR re-sends executions on replay; the same ExecId twice must not
        // double-book. Booked orders are still tracked so a late execution or
        // commission can be recognized.
        if (!live.ExecIds.Add(m.ExecId))
        {
            if (!live.Emitted)
                _warn($"duplicate execDetails {m.ExecId} for order {m.OrderId}; ignoring.");
            return;
        }

        // Executions aggregate on (ConId, execution key): a correction arrives
        // under the same key with a later version suffix and replaces the
        // execution it corrects, while distinct executions on one contract add
        // up. A version older than the one held is ignored.
        var key = (m.ConId, ExecutionKey(m.ExecId));
        var corrects = live.Execs.TryGetValue(key, out var previous);
        // If the new id is not later, the held execution stays. Ties count as not later.
        if (corrects && !IsLaterVersion(m.ExecId, previous!.ExecId))
        {
            _warn($"execDetails {m.ExecId} for order {m.OrderId} is older than {previous.ExecId}, "
                + "which already corrected it; ignoring.");
            return;
        }
        live.Execs[key] = m;

        // Commissions arrive keyed by ExecId only; remember which order and
        // execution each one belongs to.
        _byExecId[m.ExecId] = (live, m);

        // An execution or correction arriving after the fill was booked is
        // left out of the run's positions; a snapshot checks the account.
        if (live.Emitted)
        {
            // A correction or late execution after booking does not change the fill. The account
            // snapshot is the check.
            _warn(corrects
                ? $"{_brokerName} corrected execution {previous!.ExecId} of order {m.OrderId} after its fill "
                  + $"was booked (now {m.Shares:0.##} at {m.Price}, was {previous.Shares:0.##} at "
                  + $"{previous.Price}). The run keeps the fill it booked; checking the account's positions."
                : $"{_brokerName} reported execution {m.ExecId} of order {m.OrderId} ({m.Side} {m.Shares:0.##} "
                  + $"at {m.Price}) after its fill was booked. The run's positions leave it out; checking the "
                  + "account's positions.");
            RequestPositionSnapshot();
        }
        else if (corrects)
            _warn($"{_brokerName} corrected execution {previous!.ExecId} of order {m.OrderId} "
                + $"(now {m.Shares:0.##} at {m.Price}, was {previous.Shares:0.##} at {previous.Price}).");

        // Every tracked execution is reported as it arrives; its commission
        // follows in a report of its own.
        if (ToBrokerExecution(live, m, null) is { } report) ExecutionReported?.Invoke(report);
    }

    // execDetails extends the exec id with a trailing version that IBKR bumps
    // when it revises a previously reported execution; the other segments
    // identify the execution and stay under its dedupe key.
    internal static string ExecutionKey(string execId)
    {
        var parts = execId.Split('.');
        // Splits on '.' and drops only the fourth segment. An id of four segments such as
        // "a.b.c.02" keys as "a.b.c", so "a.b.c.03" replaces it. An id of any other shape is its
        // own key and is never treated as a correction.
        return parts.Length == 4 ? string.Join('.', parts[..3]) : execId;
    }

    internal static bool IsLaterVersion(string candidate, string current)
    {
        var a = candidate[(candidate.LastIndexOf('.') + 1)..];
        var b = current[(current.LastIndexOf('.') + 1)..];
        // Shorter is older; at equal length, byte ordering decides.
        return a.Length != b.Length ? a.Length > b.Length : string.CompareOrdinal(a, b) > 0;
    }

    // An execution for an order this run does not track: park its price for
    // the next position snapshot and ask for one.
    void OnForeignExecDetail(ExecDetailMsg m)
    {
        var note = $"execDetails for unknown {_brokerName} order {m.OrderId}";
        if (m.Contract is not { } contract)
        {
            _warn(note + "; dropping.");
            return;
        }

        if (IbkrInstrumentMapper.Map(note,
                new(contract.SecType, contract.Symbol, contract.TradingClass,
                    contract.LastTradeDateOrContractMonth, contract.Strike, contract.Right),
                _underlying, _warn) is not { } instrument)
            return;

        // Only the last price per instrument is kept until the next snapshot claims it.
        _foreignPrices[instrument] = (decimal)m.Price;
        RequestPositionSnapshot();
    }

    void OnCommission(CommissionMsg m)
    {
        if (!_byExecId.TryGetValue(m.ExecId, out var hit))
        {
            _warn($"commission for unknown exec {m.ExecId}; dropping.");
            return;
        }

        var commission = (decimal)m.CommissionAndFees;
        hit.Live.CommissionByExecId[m.ExecId] = commission;

        // A commission landing after the fill was booked is missing from the
        // run's P&L.
        if (hit.Live.Emitted)
            _warn($"{_brokerName} reported a commission of {commission:0.00} for execution {m.ExecId} of "
                  + $"order {hit.Exec.OrderId} after its fill was booked. The run's P&L leaves it out.");
        if (ToBrokerExecution(hit.Live, hit.Exec, commission) is { } report) ExecutionReported?.Invoke(report);
    }

    BrokerExecution? ToBrokerExecution(Live live, ExecDetailMsg m, decimal? commission)
    {
        // Executions on contracts outside the order's legs are not reported. Such contracts are
        // also left out of the booking.
        if (!live.ExpectedConIds.Contains(m.ConId)) return null; // untracked leg
        if (!live.InstrumentByConId.TryGetValue(m.ConId, out var instrument)) return null;
        return new(m.ExecId, m.OrderId.ToString(CultureInfo.InvariantCulture), live.Order.Id,
            RunEventMapping.Symbol(instrument), m.Side == "BOT" ? ExecutionSide.Buy : ExecutionSide.Sell,
            m.Shares, (decimal)m.Price, commission, m.Time, _clock.GetUtcNow());
    }

    void OnOpenOrder(OpenOrderMsg m)
    {
        // Unknown ids only warn. Known ones need no action, because status and executions come on
        // their own streams.
        if (!_byIbkrId.ContainsKey(m.OrderId))
            _warn($"openOrder for unknown {_brokerName} order {m.OrderId}; ignoring.");
        // The matching execDetails arrive on the stream; nothing else to do.
    }

    static string Describe(TwsError e) => string.IsNullOrEmpty(e.AdvancedOrderRejectJson)
        ? e.Message
        : string.IsNullOrEmpty(e.Message)
            ? e.AdvancedOrderRejectJson
            : e.Message + " (" + e.AdvancedOrderRejectJson + ")";

    // Every order-scoped code ends the order except a cancel's own
    // acknowledgements and order warnings (161, 202, 399, 10147, 10148) and
    // the 2100-2200 warning range.
    internal static bool IsRejection(int code) => code is not (161 or 202 or 399 or 10147 or 10148)
        && code is not (>= 2100 and <= 2200);

    void OnError(TwsError e)
    {
        // Negative ids are session-wide notices, not tied to any order or request.
        if (e.ReqId < 0) return; // session-wide

        // Under the PnL subscription's id the codes mean subscription
        // failure, not a contract or order problem.
        if (PnlSubscriptionReqId == e.ReqId)
        {
            // Only rejecting codes end the run. Warning codes under the subscription's id are
            // ignored.
            if (IsRejection(e.Code))
                RaiseFault(new InvalidOperationException(
                    $"The {_brokerName} daily P&L subscription failed (code {e.Code}): {e.Message}. "
                    + "The account's daily-loss ceiling cannot be evaluated, so this run stops."));
            return;
        }

        // Errors under an id no order holds are warned about only below
        // RequestIdBase.
        if (!_byIbkrId.TryGetValue(e.ReqId, out var live))
        {
            // Ids from RequestIdBase up belong to non-order requests, whose errors are handled
            // elsewhere.
            if (e.ReqId < RequestIdBase)
                _warn($"{_brokerName} message for untracked order {e.ReqId} (code {e.Code}): {Describe(e)}");
            return;
        }

        // Every message is kept as the order's last word; only a rejection
        // ends the order.
        live.LastMessage = $"IB {e.Code}: {Describe(e)}";
        if (!IsRejection(e.Code)) return;

        // An order already ended, or already filled, is not rejected again.
        if (live.Terminal || live.Ticket.Status == OrderStatus.Filled) return;
        _warn($"{_brokerName} rejected order {e.ReqId} (code {e.Code}): {Describe(e)}");
        live.Ticket.SetStatus(OrderStatus.Rejected);
        live.Terminal = true;
        _open.Remove(live.Ticket);
        OrderStatusChanged?.Invoke(new OrderStatusUpdate(live.Order.Id, OrderStatus.Rejected, _clock.GetUtcNow()));
    }

    void TryEmitFill(Live live)
    {
        if (live.Emitted) return;
        // Nothing books until IBKR says Filled or the order ends. Executions alone do not trigger
        // a booking.
        if (!live.FilledSeen && !live.Terminal) return;

        var byConId = live.Execs.Values.Where(e => live.ExpectedConIds.Contains(e.ConId))
            .GroupBy(e => e.ConId).ToDictionary(g => g.Key, g => g.ToList());

        // The order ended with no execution at all: nothing to book; mark it
        // done so ProcessPending retires it.
        var died = live.Terminal && !live.FilledSeen;
        // Canceled or rejected with nothing executed is retired silently and raises no fill.
        if (died && byConId.Count == 0)
        {
            live.Emitted = true;
            return;
        }

        var now = _clock.GetUtcNow();
        // Set only on the first pass that gets this far, so the wait is measured from when the
        // order could first book and not from later sweeps.
        live.EndedAt ??= now;
        // A fill books once every leg's executions add up and every execution's
        // commission has landed. Otherwise it waits, from the first turn it
        // could book, up to CommissionWait (not at all once BookWithoutWaiting
        // is set), and then books what it has.
        var waitOver = _bookWithoutWaiting || now - live.EndedAt.Value >= CommissionWait;
        // Legs whose summed shares fall short of the ordered quantity. A leg with no execution
        // counts as 0. An order that ended early skips this check, because a shortfall is expected
        // there.
        var shortLegs = died ? [] : live.QuantityByConId
            .Where(kv => (byConId.GetValueOrDefault(kv.Key)?.Sum(e => e.Shares) ?? 0) < kv.Value).Select(kv => kv.Key).ToList();
        // Counts only executions on expected contracts that have no commission yet. Ended orders
        // skip the wait for commissions.
        var unpriced = died ? 0
            : byConId.Values.SelectMany(v => v).Count(e => !live.CommissionByExecId.ContainsKey(e.ExecId));
        if ((shortLegs.Count > 0 || unpriced > 0) && !waitOver) return;

        // Reached only for an order marked Filled with no execution on any expected contract.
        if (byConId.Count == 0)
        {
            // Filled by name with no execution attached: book nothing, and the
            // broker's account is the only record of what happened.
            live.Emitted = true;
            _open.Remove(live.Ticket);
            _warn($"{_brokerName} reported order {live.Order.Id} Filled but sent no execution for it; "
                  + "nothing is booked. Checking the account's positions.");
            RequestPositionSnapshot();
            return;
        }

        WarnIncompleteFill(live, byConId, died, shortLegs, unpriced);
        // A short leg means the account holds something the booking does not;
        // a snapshot checks it.
        if (shortLegs.Count > 0) RequestPositionSnapshot();

        var legFills = LegFillsOf(live, byConId);
        // The net is the sum of signed quantity times price over every leg. Commission includes
        // only the executions currently held, so an execution replaced by a correction contributes
        // nothing.
        var fill = new Fill(live.Order.Id, _clock.GetUtcNow(), legFills,
            legFills.Sum(l => l.SignedQuantity * l.Price), live.Commission);
        // Once emitted, ProcessPending moves the entry to _booked so a broker
        // correction after our fill is still recognized.
        live.Emitted = true;
        _open.Remove(live.Ticket);
        OrderFilled?.Invoke(fill);
    }

    // Warns what a booking leaves out: legs of an order that ended early, legs
    // whose executions fall short of the ordered quantity, and commissions
    // not yet reported.
    void WarnIncompleteFill(Live live, Dictionary<int, List<ExecDetailMsg>> byConId,
        bool died, List<int> shortLegs, int unpriced)
    {
        if (died)
            _warn($"Order {live.Order.Id} ended {live.Ticket.Status} after filling {byConId.Count} of "
                  + $"{live.ExpectedConIds.Count} leg(s); booking the partial.");
        foreach (var c in shortLegs)
            _warn($"{_brokerName} reported order {live.Order.Id} Filled, but its executions on "
                  + $"{RunEventMapping.Symbol(live.InstrumentByConId[c])} add up to "
                  + $"{byConId.GetValueOrDefault(c)?.Sum(e => e.Shares) ?? 0:0.##} of {live.QuantityByConId[c]}; "
                  + "booking what executed and checking the account's positions.");
        if (unpriced > 0)
            _warn($"Booking the fill of order {live.Order.Id} without the commission of {unpriced} "
                  + $"execution(s), which {_brokerName} has not reported yet.");
    }

    static List<LegFill> LegFillsOf(Live live, Dictionary<int, List<ExecDetailMsg>> byConId)
    {
        var legFills = new List<LegFill>(byConId.Count);
        foreach (var (conId, execs) in byConId)
        {
            var shares = execs.Sum(e => e.Shares);
            // Volume-weighted price over this contract's executions. For example, 2 at 1.10 and 3
            // at 1.20 give 6.20 / 5 = 1.24. Zero shares yields 0 instead of dividing by zero.
            var vwap = shares == 0 ? 0 : execs.Sum(e => (decimal)e.Price * e.Shares) / shares;
            // The sign comes from the first execution's side alone. "BOT" is positive, anything
            // else negative. All executions on one contract of one order are taken to share a
            // side.
            var signedQty = (int)(execs[0].Side == "BOT" ? shares : -shares);
            legFills.Add(new(live.InstrumentByConId[conId], signedQty, vwap, null));
        }

        return legFills;
    }

    // ---- order mapping ----

    // The coarsest increment any of the rules requires at this price, so the
    // price conforms for every leg.
    internal static decimal TickAt(IReadOnlyList<MarketRule> rules, decimal price)
    {
        var tick = 0m;
        // Starts at zero and keeps the largest increment. A list with no rules therefore yields 0,
        // which RoundToTick treats as "leave unrounded". A price valid on the coarsest grid is
        // also valid on the finer ones only when the grids nest.
        foreach (var r in rules) tick = Math.Max(tick, r.IncrementAt(price));
        return tick;
    }

    internal static decimal RoundToTick(decimal price, decimal tick)
    {
        // With no tick (no market rule, or a failed rule lookup) the price goes out unrounded.
        // Zero stays zero rather than becoming one tick.
        if (tick <= 0 || price == 0) return price;
        // Rounds half away from zero onto the tick grid. For example, 1.23 with tick 0.05 gives
        // 1.25, and -1.225 with tick 0.05 gives -1.25. With tick 0.05, a price of 0.01 would
        // become 0, which is not a usable limit, so the next line sends 0.05 instead.
        var rounded = Math.Round(price / tick, MidpointRounding.AwayFromZero) * tick;
        // A price that rounds to zero becomes one tick of its own sign.
        return rounded != 0 ? rounded : price < 0 ? -tick : tick;
    }

    // A single-leg order's LmtPrice/AuxPrice are the absolute price paid or
    // received per unit, with Buy/Sell carrying the direction. A BAG combo's
    // price keeps the engine's signed net.
    static decimal Signed(decimal price, OrderLeg? single) =>
        single is null ? price : Math.Abs(price);

    WireOrder BuildOrder(Order order, IReadOnlyList<MarketRule> rules, OrderLeg? single)
    {
        var prototype = new WireOrder
        {
            // Single-leg orders take the leg's own side; a BAG takes the
            // per-leg action on each ComboLeg instead.
            Action = single is null || single.Side == Side.Buy ? "BUY" : "SELL",
            OrderType = order.Type switch
            {
                OrderType.Market => "MKT",
                OrderType.Stop => "STP",
                OrderType.StopLimit => "STP LMT",
                _ => "LMT"
            },
            TotalQuantity = single?.Quantity ?? 1,
            Tif = order.TimeInForce == TimeInForce.Gtc ? "GTC" : "DAY",
            Transmit = true
        };
        if (_account is not null) prototype = prototype with { Account = _account };
        if (order.Type is OrderType.Limit or OrderType.StopLimit)
        {
            // The stop and limit prices are each rounded with the tick that applies at their own
            // level, because a rule's increment can change with price.
            var net = PerUnit(order.NetLimit, single);
            prototype = prototype with { LmtPrice = (double)Signed(
                RoundToTick(net, TickAt(rules, net)), single) };
        }

        if (order.Type is OrderType.Stop or OrderType.StopLimit)
        {
            var stop = PerUnit(order.StopTrigger!.Value, single);
            prototype = prototype with { AuxPrice = (double)Signed(
                RoundToTick(stop, TickAt(rules, stop)), single) };
        }

        return prototype;
    }

    /// <summary>
    /// Turns the order's net into a per-unit price for a single-leg order. For example, a net of
    /// 2.50 on a quantity of 5 becomes 0.50. A BAG keeps the net as is, since its TotalQuantity is
    /// 1.
    /// </summary>
    static decimal PerUnit(decimal net, OrderLeg? single) => single is null ? net : net / single.Quantity;
}
