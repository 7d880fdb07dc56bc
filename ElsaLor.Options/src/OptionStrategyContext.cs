/*
 * Wraps a general strategy context so an options strategy can open, track and close option
 * positions. Orders, cancels and schedule calls are forwarded to the inner context. Market slices
 * and order-flow events are fanned out to a position book and to this class's own close
 * bookkeeping. Close requests record a caller for each contract and cancel conflicting working
 * orders. Each slice then regroups what is still held and sends combination or single-leg closes
 * through the closer, retrying until the portfolio no longer holds the contract. The dictionaries
 * and sets below are shared between these paths and pruned against the inner context's open
 * orders.
 */
using ElsaLor.Core.Calendars;
using ElsaLor.Core.Indicators;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// Gives an option strategy what it needs to trade options: the market,
/// the underlying, scheduling, and the lifecycle of the legs it holds.
///
/// Construction wires the market's slices and the order flow's fills,
/// statuses and refusals to the position book, so positions follow what
/// actually happened to their orders.
///
/// Closing is a strategy decision and this is one of the places it is
/// made. The context cancels the strategy's working orders that would
/// trade the contracts being closed, tries to close each group of legs
/// as one combination before closing them one by one, and holds covering
/// longs back until the shorts they cover are being closed.
/// </summary>
public sealed class OptionStrategyContext : IOptionContext, IStrategyContext
{
    /// <summary>
    /// Every plain strategy-context member is forwarded here, and its OpenOrders list is the only
    /// source this class uses to decide which orders are still working.
    /// </summary>
    private readonly IStrategyContext _inner;
    private readonly IMarketView<OptionMarket> _market;
    private readonly IInstrument _underlying;
    /// <summary>
    /// May be null; Universe then throws, so Subscribe(OptionSelector) only works when an envelope
    /// was given.
    /// </summary>
    private readonly OptionSelector? _universe;
    private readonly IOptionSchedule _schedule;
    /// <summary>
    /// The closer submits through the inner context directly, not through Send, so close orders
    /// never enter _strategyOrders and are never cancelled as conflicting strategy orders.
    /// </summary>
    private readonly MarketableCloser _closer;
    private readonly PositionBook _positions;

    // the slices delivered so far; "the last five" counts these
    private long _slice;
    /// <summary>
    /// An order whose age (_slice minus the slice it was sent on) is at most this gets a warning
    /// when cancelled; sent on slice 10 and cancelled on slice 15 warns, on slice 16 only informs.
    /// </summary>
    private const int RecentSlices = 5;

    // contracts mid-close and why, so a refused close can be retried with
    // whoever asked, and so the working cancels say who needed them
    private readonly Dictionary<OptionContract, string> _flattening = [];
    // the close orders' contracts, so a retry can see which contracts
    // already have a close order working
    private readonly Dictionary<Guid, OptionContract[]> _closeOrders = [];
    /// <summary>
    /// Unlike _closeOrders, this and _lastClose keep rejected close tickets too, which
    /// CloseCallerOf and LastCloseRefused rely on.
    /// </summary>
    private readonly Dictionary<Guid, string> _closeCallers = [];
    // the last close order sent for each contract, so a retry can say
    // whether it was refused or could not be priced
    private readonly Dictionary<OptionContract, OrderTicket> _lastClose = [];
    /// <summary>
    /// Ids sent through the public Submit, so the book can tell them apart from its own entries
    /// sent through SubmitForPosition.
    /// </summary>
    private readonly HashSet<Guid> _rawOrders = [];
    // long legs left to close once the shorts they cover are gone
    private readonly HashSet<OptionContract> _heldForShorts = [];

    // what the strategy submitted, by what it covered and since when, so
    // that a close needing the same contracts can be explained
    private readonly Dictionary<Guid, (OptionContract[] Legs, DateTimeOffset At, long Slice)> _strategyOrders = [];

    // working orders cancelled so far, so a cancel refused once can be
    // sent again on the next slice if the order still holds the contract
    private readonly HashSet<Guid> _cancelSent = [];
    /// <summary>
    /// Holds only refused cancels of orders recorded in _strategyOrders; CancelRefusedAgain resends
    /// from here.
    /// </summary>
    private readonly HashSet<Guid> _cancelRefused = [];
    /// <summary>
    /// The caller whose close forced each cancel, preferred over a leg lookup when a cancel is
    /// resent.
    /// </summary>
    private readonly Dictionary<Guid, string> _flattenCancels = [];

    /// <summary>
    /// The chain lambda is read each time the closer prices, so it always sees the current slice
    /// rather than the chain at construction.
    /// </summary>
    public OptionStrategyContext(
        IStrategyContext inner,
        IMarketView<OptionMarket> market,
        IInstrument underlying,
        OptionSelector? universe = null)
    {
        _inner = inner;
        _market = market;
        _underlying = underlying;
        _universe = universe;
        _schedule = new OptionScheduleAdapter(inner.Schedule);
        _closer = new MarketableCloser(() => Chain, inner.Submit, inner.Log);
        _positions = new PositionBook(this, _closer);

        // Handlers run in subscription order, so the slice counter advances before retries measure
        // order ages.
        market.SliceArrived += NoteSlice;
        // retry before the book reads the slice
        market.SliceArrived += RetryFlatten;
        market.SliceArrived += _positions.OnSlice;

        // Without an order flow, no fills, statuses or refusals reach the book, and refused
        // cancels are never marked for resending.
        if (inner is IOrderFlow flow)
        {
            // The book sees a fill before FollowAdjustment moves any close marks onto a
            // replacement contract.
            flow.FillApplied += _positions.OnFill;
            // carry a close over to the contract an adjustment replaced
            flow.FillApplied += FollowAdjustment;
            flow.StatusApplied += _positions.OnStatus;
            flow.ActionRefused += OnActionRefused;
        }
    }

    private void NoteSlice() => _slice++;

    /// <summary>
    /// Removing the id from _cancelSent is what lets CancelRefusedAgain send it again; the refusal
    /// is still passed on to subscribers afterwards.
    /// </summary>
    private void OnActionRefused(OrderActionRefused refused)
    {
        if (refused.Action == RefusedAction.Cancel)
        {
            _cancelSent.Remove(refused.OrderId);
            if (_strategyOrders.ContainsKey(refused.OrderId))
                _cancelRefused.Add(refused.OrderId);
            _positions.OnCancelRefused(refused.OrderId);
        }
        ActionRefused?.Invoke(refused);
    }

    /// <summary>
    /// An action on one of this strategy's orders was refused.
    /// </summary>
    public event Action<OrderActionRefused>? ActionRefused;

    /// <summary>
    /// Only fills whose adjustment maps one option contract to another matter; the pending caller
    /// and the held mark move to the new contract so the next Flatten works on it.
    /// </summary>
    private void FollowAdjustment(Fill fill)
    {
        if (fill.Adjustment is not { From: OptionContract from, To: OptionContract to })
            return;
        if (_flattening.Remove(from, out var caller))
            _flattening[to] = caller;
        if (_heldForShorts.Remove(from))
            _heldForShorts.Add(to);
    }

    public DateTimeOffset Now => _inner.Now;

    public IPortfolio Portfolio => _inner.Portfolio;

    /// <summary>Everything submitted here goes through the one submission path.</summary>
    public OrderTicket Submit(Order order)
    {
        // Sent first, so the id exists, then marked raw.
        var ticket = Send(order);
        _rawOrders.Add(ticket.OrderId);
        return ticket;
    }

    /// <summary>For the position book's entries, which are not raw orders.</summary>
    internal OrderTicket SubmitForPosition(Order order) => Send(order);

    /// <summary>
    /// Pruning first keeps the order maps small. Only orders that were not rejected and have at
    /// least one option leg are recorded, with the time and slice count later used for the age in
    /// CancelOrdersTrading; a stock-only order is never recorded.
    /// </summary>
    private OrderTicket Send(Order order)
    {
        ForgetOrdersNoLongerWorking();
        var ticket = _inner.Submit(order);
        var covered = order.Legs.Select(l => l.Instrument).OfType<OptionContract>().ToArray();
        if (ticket.Status != OrderStatus.Rejected && covered.Length > 0)
            _strategyOrders[ticket.OrderId] = (covered, Now, _slice);
        return ticket;
    }

    /// <summary>
    /// Marking the id as sent makes a later close skip cancelling it again.
    /// </summary>
    public void Cancel(OrderTicket ticket)
    {
        _cancelSent.Add(ticket.OrderId);
        _inner.Cancel(ticket);
    }

    public void Modify(OrderTicket ticket, decimal newNetLimit) =>
        _inner.Modify(ticket, newNetLimit);

    public IReadOnlyList<OrderTicket> OpenOrders => _inner.OpenOrders;

    /// <summary>
    /// The instrument list and UniverseSpec overloads pass straight through; only the
    /// OptionSelector overload is checked against the envelope.
    /// </summary>
    void IStrategyContext.Subscribe(IEnumerable<IInstrument> instruments) =>
        _inner.Subscribe(instruments);

    public void Unsubscribe(IEnumerable<IInstrument> instruments) =>
        _inner.Unsubscribe(instruments);

    public IStrategyLogger Log => _inner.Log;
    public IIndicatorRegistry Indicators => _inner.Indicators;
    public DaySession Day => _inner.Day;
    public StrategyHistory History => _inner.History;
    public IVolatilityReadings Volatility => _inner.Volatility;
    public IExchangeCalendar Calendar => _inner.Calendar;
    public IEconomicCalendar Events => _inner.Events;
    public void Plot(string name, decimal? value) => _inner.Plot(name, value);
    public void HaltAndFlatten(string reason) => _inner.HaltAndFlatten(reason);

    /// <summary>
    /// The interface sees the inner schedule unchanged; option code gets the adapter through the
    /// public Schedule.
    /// </summary>
    ISchedule IStrategyContext.Schedule => _inner.Schedule;
    void IStrategyContext.Subscribe(UniverseSpec spec) => _inner.Subscribe(spec);

    public IOptionSchedule Schedule => _schedule;

    public OptionPosition Open(Order order, string? tag = null)
    {
        ArgumentNullException.ThrowIfNull(order);
        return _positions.Open(order, tag);
    }

    public IReadOnlyList<OptionPosition> Positions => _positions.LivePositions();

    public OptionPosition? PositionOf(Guid orderId) => _positions.Of(orderId);

    /// <summary>
    /// True once at least one slice has arrived.
    /// </summary>
    internal bool HasMarket => _slice > 0;
    public decimal Underlying => _market.Current.Underlying;
    public decimal Equity => _inner.Portfolio.Equity(_market.Current);
    public IInstrument UnderlyingInstrument => _underlying;
    public OptionChain Chain => _market.Current.Chain;

    public OptionSelector Universe => _universe
        ?? throw new InvalidOperationException(
            "ctx.Universe needs the declared envelope; construct OptionStrategyContext with it.");

    /// <summary>
    /// Validation runs before the inner subscription, so a selector outside the envelope never
    /// reaches it.
    /// </summary>
    public void Subscribe(OptionSelector selector)
    {
        selector.ValidateUnder(Universe, nameof(selector));
        _inner.Subscribe(selector);
    }

    /// <summary>
    /// The book marks its positions first; then every option contract the portfolio holds open is
    /// closed, and non-option holdings are left alone.
    /// </summary>
    public void CloseAll()
    {
        _positions.MarkAllClosing(nameof(CloseAll));
        StartClosing(nameof(CloseAll),
            Portfolio.Positions.Values.Where(p => p.IsOpen).Select(p => p.Instrument).OfType<OptionContract>());
    }

    public void Close(params OptionContract[] contracts)
    {
        ArgumentNullException.ThrowIfNull(contracts);
        // Null and flat contracts are dropped here; duplicates collapse into one set in
        // StartClosing.
        StartClosing(nameof(Close), contracts.Where(c => c is not null && Portfolio.NetQuantity(c) != 0));
    }

    /// <summary>
    /// Conflicting orders are cancelled before contracts are recorded and closes sent. A later
    /// caller overwrites an earlier one for the same contract.
    /// </summary>
    private void StartClosing(string caller, IEnumerable<OptionContract> contracts)
    {
        var closing = contracts.ToHashSet();
        if (closing.Count == 0) return;

        CancelOrdersTrading(caller, closing);
        foreach (var contract in closing)
            _flattening[contract] = caller;
        Flatten(retrying: false);
    }

    /// <summary>
    /// An order of the strategy's working on a contract being closed would
    /// trade it: cancel it, and say why. An order sent within the last few
    /// slices is reported as a warning.
    /// </summary>
    private void CancelOrdersTrading(string caller, HashSet<OptionContract> closing)
    {
        // Pruning first keeps orders that already finished from being cancelled.
        ForgetOrdersNoLongerWorking();
        foreach (var ticket in _inner.OpenOrders)
        {
            if (!_strategyOrders.TryGetValue(ticket.OrderId, out var order)) continue;
            if (!order.Legs.Any(closing.Contains)) continue;

            _flattenCancels[ticket.OrderId] = caller;
            // An order already cancelled keeps the new caller for any resend but gets no second
            // cancel or message.
            if (_cancelSent.Contains(ticket.OrderId)) continue; // said in full already
            _cancelSent.Add(ticket.OrderId);
            _cancelRefused.Remove(ticket.OrderId); // a deliberate cancel is not a refusal
            _inner.Cancel(ticket);

            string detail = $"{caller}: cancelled your working order on {Symbols(order.Legs)}; "
                + "it would trade a contract being closed.";
            // Slice counts, not wall time, decide between warning and info.
            var age = _slice - order.Slice;
            if (age <= RecentSlices)
                Log.Warn(detail +
                    $" It was sent at {order.At:HH:mm} and had {age} slice(s) to fill. If " +
                    $"that order was the plan, a roll or a target, the code that called {caller} ran while it " +
                    "was still working: while an order of yours works on a position, return before any other " +
                    "rule for that position.");
            else
                Log.Info(detail);
        }
    }

    /// <summary>
    /// Send a refused cancel again while the order is still working and a
    /// close still needs its contracts.
    /// </summary>
    private void CancelRefusedAgain()
    {
        if (_cancelRefused.Count == 0) return;
        ForgetOrdersNoLongerWorking();
        foreach (var ticket in _inner.OpenOrders)
        {
            var id = ticket.OrderId;
            // Only refused cancels not already resent since the refusal qualify.
            if (!_cancelRefused.Contains(id) || _cancelSent.Contains(id)) continue;
            if (!_strategyOrders.TryGetValue(id, out var order)) continue;

            // If no recorded caller exists and no leg is still being flattened, the close has
            // finished and the order is left working.
            string? caller = _flattenCancels.GetValueOrDefault(id)
                ?? order.Legs.Where(_flattening.ContainsKey)
                             .Select(c => _flattening[c])
                             .FirstOrDefault();
            if (caller is null) continue;

            _cancelRefused.Remove(id);
            _cancelSent.Add(id);
            _flattenCancels[id] = caller;
            _inner.Cancel(ticket);
            Log.Info($"{caller}: cancelled your working order on {Symbols(order.Legs)} again; " +
                     "the last cancel was refused.");
        }
    }

    /// <summary>
    /// Forget the strategy's orders and cancels once their orders are no
    /// longer among the open orders.
    /// </summary>
    private void ForgetOrdersNoLongerWorking()
    {
        // Skips building the working set when nothing is tracked.
        if (_strategyOrders.Count == 0 && _cancelSent.Count == 0 && _cancelRefused.Count == 0)
            return;
        var working = _inner.OpenOrders.Select(t => t.OrderId).ToHashSet();
        foreach (var id in _strategyOrders.Keys.Where(id => !working.Contains(id)).ToList())
            _strategyOrders.Remove(id);
        _cancelSent.IntersectWith(working);
        _cancelRefused.IntersectWith(working);
        foreach (var id in _flattenCancels.Keys.Where(id => !working.Contains(id)).ToList())
            _flattenCancels.Remove(id);
    }

    private static string Symbols(IEnumerable<OptionContract> legs) =>
        string.Join(", ", legs.Select(l => l.Symbol));

    /// <summary>
    /// On each slice, send refused cancels again and retry the closes still
    /// pending. Contracts with a close order still working are left to it.
    /// </summary>
    private void RetryFlatten()
    {
        // Cancels are resent before closes retry, on every slice while either is pending.
        CancelRefusedAgain();
        if (_flattening.Count > 0)
            Flatten(retrying: true);
    }

    /// <summary>
    /// Each pass drops contracts no longer held, groups the rest by root and expiry, skips any
    /// group already covered by a working close order, closes groups containing shorts first, and
    /// holds all-long groups while any short is still without a close order.
    /// </summary>
    private void Flatten(bool retrying)
    {
        var working = _inner.OpenOrders.Select(t => t.OrderId).ToHashSet();
        ForgetCloseOrdersNoLongerWorking(working);
        // Taken before this pass sends anything, so only closes from earlier passes block a group.
        var covered = _closeOrders.Values.SelectMany(legs => legs).ToHashSet();

        var open = Portfolio.Positions.Values
            .Where(p => p.IsOpen && p.Instrument is OptionContract c && _flattening.ContainsKey(c))
            .Select(p => (p, Contract: (OptionContract)p.Instrument))
            .ToList();
        var stillOpen = open.Select(x => x.Contract).ToHashSet();

        // a contract no longer held leaves the plan, however it was closed
        foreach (var contract in _flattening.Keys.Where(c => !stillOpen.Contains(c)).ToList())
        {
            _flattening.Remove(contract);
            _heldForShorts.Remove(contract);
        }

        // A short 2 and long 2 put of one root and expiry form one group; a long call of another
        // expiry forms its own.
        var groups = open
            .GroupBy(x => (x.Contract.Root, x.Contract.Expiry))
            .Where(g => !g.Any(x => covered.Contains(x.Contract)))
            .Select(g => g.Select(x => (x.Contract, Qty: x.p.Quantity)).ToList())
            .ToList();

        foreach (var group in groups.Where(g => g.Any(l => l.Qty < 0)))
            CloseGroup(group, retrying, wasHeld: false);

        // Recomputed after the short groups went out, so shorts sent just now no longer hold the
        // longs back.
        var sent = _closeOrders.Values.SelectMany(legs => legs).ToHashSet();
        // A short that could not be priced keeps every all-long group held on this pass.
        bool shortsLeft = open.Any(x => x.p.Quantity < 0 && !sent.Contains(x.Contract));
        foreach (var group in groups.Where(g => g.All(l => l.Qty > 0)))
        {
            if (shortsLeft)
            {
                // Add returns false on later passes, so the holding message is logged only once
                // per group, keyed on its first leg.
                if (_heldForShorts.Add(group[0].Contract))
                    Log.Info($"{_flattening[group[0].Contract]}: holding {Describe(group)} until the " +
                             "shorts being closed can go, so none is left uncovered.");
                continue;
            }
            CloseGroup(group, retrying, wasHeld: group.Any(l => _heldForShorts.Remove(l.Contract)));
        }
    }

    /// <param name="retrying">An earlier attempt to close this group already
    /// went out; the retry says so, rather than staying silent like the first
    /// attempt.</param>
    /// <param name="wasHeld">This group's longs were held for shorts that
    /// have since been sent to close.</param>
    private void CloseGroup(List<(OptionContract Contract, int Qty)> legs, bool retrying, bool wasHeld)
    {
        // The first leg's caller speaks for the whole group.
        var caller = _flattening[legs[0].Contract];
        // Read before sending, because RegisterCloseOrder overwrites _lastClose with the new
        // ticket.
        bool refused = legs.Any(l => LastCloseRefused(l.Contract));
        // Null means no combination close was sent, and the legs are tried one by one.
        var spread = _closer.CloseAsOneCombo(caller, legs, warn: !retrying);
        if (spread is not null)
        {
            RegisterCloseOrder(spread, legs.Select(l => l.Contract), caller);
            if (wasHeld)
                Log.Info($"{caller}: sent the close of {Describe(legs)} with the shorts it waited for.");
            else if (retrying)
                Log.Info($"{caller}: sent the close of {Describe(legs)} again; {WhyAgain(refused)}");
            return;
        }
        bool shortsLeft = legs.Any(l => l.Qty < 0);
        foreach (var (contract, qty) in legs)
        {
            // Longs of a mixed group are sent on a later pass, once the shorts' close has finished
            // and the group is all long.
            if (qty > 0 && shortsLeft) continue; // longs wait for the group's shorts
            bool triedBefore = LastCloseRefused(contract);
            var ticket = _closer.CloseSingleLeg(caller, contract, qty, warn: !retrying);
            // A null ticket leaves the contract in _flattening, so the next slice retries it.
            if (ticket is not null)
            {
                RegisterCloseOrder(ticket, [contract], caller);
                if (retrying)
                    Log.Info($"{caller}: sent the close of {contract.Symbol} again; {WhyAgain(triedBefore)}");
            }
        }
    }

    /// <summary>
    /// A contract never sent has no entry, so a retry reports it as unpriced rather than refused.
    /// </summary>
    private bool LastCloseRefused(OptionContract contract) =>
        _lastClose.TryGetValue(contract, out var order) && order.Status == OrderStatus.Rejected;

    private static string WhyAgain(bool refused) =>
        refused ? "the last one was refused." : "it could not be priced before.";

    /// <summary>
    /// Rejected tickets are left out of _closeOrders so they never block a retry, yet still count
    /// as the last attempt.
    /// </summary>
    internal void RegisterCloseOrder(OrderTicket ticket, IEnumerable<OptionContract> legs, string caller)
    {
        _closeCallers[ticket.OrderId] = caller;
        var contracts = legs.ToArray();
        foreach (var contract in contracts)
            _lastClose[contract] = ticket;
        if (ticket.Status != OrderStatus.Rejected)
            _closeOrders[ticket.OrderId] = contracts;
    }

    /// <summary>
    /// True only while a working close order for the contract was sent on behalf of CloseAll or
    /// Close.
    /// </summary>
    internal bool IsBeingClosedWhole(OptionContract contract)
    {
        ForgetCloseOrdersNoLongerWorking(_inner.OpenOrders.Select(t => t.OrderId).ToHashSet());
        return _closeOrders.Any(o => o.Value.Contains(contract) &&
            _closeCallers.GetValueOrDefault(o.Key) is nameof(CloseAll) or nameof(Close));
    }

    internal string? CloseCallerOf(Guid orderId) => _closeCallers.GetValueOrDefault(orderId);

    internal bool IsRawOrder(Guid orderId) => _rawOrders.Contains(orderId);

    private void ForgetCloseOrdersNoLongerWorking(HashSet<Guid> working)
    {
        foreach (var id in _closeOrders.Keys.Where(id => !working.Contains(id)).ToList())
            _closeOrders.Remove(id);
    }

    private static string Describe(List<(OptionContract Contract, int Qty)> legs) =>
        string.Join(", ", legs.Select(l => l.Contract.Symbol));
}
