using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Live.Approval;

/// <summary>
/// Owns every order between the strategy and the broker while approval is being asked for. The gate holds
/// orders that have been submitted to us but not yet sent on, and the adapter records the broker's replies.
/// This is the one place that puts together what was _sent_ with what has been _approved_.
/// </summary>
/// <remarks>
/// There are no locks, because every call is made from the event loop: the strategy runs there, the deferred
/// queue runs there, and the bridges run there.
/// </remarks>
internal sealed class ApprovalDesk
{
    private readonly OrderApprovalGate _gate;
    private readonly IApprovalSink _sink;
    private readonly ILiveExecutionProvider _provider;
    private readonly TimeProvider _clock;
    private readonly ApprovalDeskHost _host;
    private readonly IStrategyLogger _logger;

    /// <summary>
    /// Orders held by the gate that have not been handed to the broker yet. The broker has not heard of
    /// them, so cancelling one withdraws it from the gate rather than asking the broker.
    /// </summary>
    private readonly List<Entry> _unsent = [];

    /// <summary>
    /// Orders handed to the broker, by order id, until the broker reports a terminal status for them.
    /// </summary>
    private readonly Dictionary<Guid, Entry> _sent = [];

    /// <summary>Sales refused during wind-down, asked about again at the next step.</summary>
    private List<Order> _refusedSales = [];

    public ApprovalDesk(OrderApproval settings, IApprovalSink sink, ILiveExecutionProvider provider, ApprovalDeskHost host, IStrategyLogger logger)
    {
        _gate = new OrderApprovalGate(settings, sink);
        _sink = sink;
        _provider = provider;
        _clock = settings.Clock;
        _host = host;
        _logger = logger;
    }

    public OrderTicket Submit(Order order, IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        return Hold(order, RoleOf(order, held), held, market);
    }

    public OrderTicket Liquidate(Order sale, IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        return Hold(sale, ApprovalRole.Liquidate, held, market);
    }

    public Order? Modify(Guid orderId, decimal newNetLimit, IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        var unsent = Unsent(orderId);
        if (unsent is not null)
        {
            RequireLimit(unsent.Order);
            var revised = unsent.Order.WithNetLimit(newNetLimit);
            // A refused revision leaves the held order and its ticket as they were; the caller
            // gets null and the prior order stands.
            if (!_gate.TryReviseSubmit(orderId, revised, ApprovalPricing.Price(revised, held, market))) return null;
            unsent.Order = revised;
            return revised;
        }

        var entry = Working(orderId);
        if (entry is null) return null;

        // Only an order the broker still has can be repriced: the new price is asked about, and a refusal
        // leaves the order working at its prior price.
        RequireLimit(entry.Order);
        _gate.Add(new ApprovalAction(ApprovalActionKind.Modify, entry.Order, entry.Role,
            newNetLimit, ApprovalPricing.Price(entry.Order.WithNetLimit(newNetLimit), held, market)));
        // Always null: a working order's new price only takes effect once it is approved in a
        // later step, through SendOne.
        return null;
    }

    public void Cancel(Guid orderId, IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        var unsent = Unsent(orderId);
        if (unsent is not null)
        {
            // The broker has never heard of this order, so withdrawing it from the gate is the
            // whole cancel; no broker call is made.
            _gate.TryWithdrawSubmit(orderId);
            // Removed before the ticket changes so a status handler that looks the order up no
            // longer finds it held.
            _unsent.Remove(unsent);
            unsent.Ticket.SetStatus(OrderStatus.Cancelled);
            _host.Report(new OrderStatusUpdate(orderId, OrderStatus.Cancelled, _clock.GetUtcNow()));
            return;
        }

        var entry = Working(orderId);
        if (entry is null) return;

        var pricing = ApprovalPricing.Price(entry.Order, held, market);
        // A cancel leaves the risk unchanged until it takes effect, so the after figure is the
        // same as the before figure.
        _gate.Add(new ApprovalAction(ApprovalActionKind.Cancel, entry.Order, entry.Role,
            NewNetLimit: null, pricing with { After = pricing.Before }));
    }

    public void Seal() => _gate.Seal();

    public IEnumerable<IInstrument> UnsentInstruments => _unsent.SelectMany(u => u.Order.Legs).Select(l => l.Instrument);

    /// <summary>
    /// What the broker says is working, with each held order's own ticket in place of a copy of it: two would
    /// disagree the moment either changed, and the strategy watches the one it submitted.
    /// </summary>
    public IReadOnlyList<OrderTicket> OpenOrders(IReadOnlyList<OrderTicket> atBroker)
    {
        var open = new List<OrderTicket>(atBroker.Count + _unsent.Count);
        foreach (var ticket in atBroker) open.Add(_sent.TryGetValue(ticket.OrderId, out var entry) ? entry.Ticket : ticket);
        open.AddRange(_unsent.Select(u => u.Ticket));
        return open;
    }

    /// <summary>
    /// Mirrors a broker-reported status on the same ticket. Terminal updates end the broker's copy, and any
    /// prompt still asking about the order is withdrawn and refused.
    /// </summary>
    public void OnBrokerStatus(OrderStatusUpdate update)
    {
        // Every status is mirrored onto the strategy's own ticket, but only terminal ones end
        // tracking below.
        if (_sent.TryGetValue(update.OrderId, out var entry)) entry.Ticket.SetStatus(update.Status);
        if (update.Status is not (OrderStatus.Filled or OrderStatus.Cancelled or OrderStatus.Rejected or OrderStatus.Expired)) return;

        _sent.Remove(update.OrderId);
        // A modify or cancel prompt about an order that has already ended is refused, so the
        // strategy hears back about each ask.
        foreach (var prompt in _gate.WithdrawFor(update.OrderId)) Refuse(prompt, _clock.GetUtcNow());
    }

    /// <summary>
    /// Asks again about sales refused during wind-down, then sends what has been approved and refuses
    /// what has not.
    /// </summary>
    public void Step(OptionMarket market, IReadOnlyDictionary<IInstrument, int> held)
    {
        // Runs before Resolve so re-asked sales are held and sealed in the gate before this step's
        // answers are handled.
        AskAgainToSell(held, market);

        foreach (var (prompt, resolution) in _gate.Resolve())
        {
            if (resolution.Outcome == ApprovalOutcome.Approved) Send(prompt, held, resolution.ResolvedAt);
            else Refuse(prompt, resolution.ResolvedAt);
        }

        // The quote is freshest at the last step, so it is set then rather than when the prompt was built.
        _gate.EmitQuotes(order => ApprovalPricing.ComboQuote(order, market));
    }

    public void WithdrawAll() => _gate.WithdrawAll();

    /// <summary>
    /// Held orders the broker never received: at shutdown they may not go, but they must not be left
    /// looking alive either.
    /// </summary>
    public void RejectUnsent()
    {
        var at = _clock.GetUtcNow();
        foreach (var ticket in _unsent.Select(unsent => unsent.Ticket))
        {
            ticket.SetStatus(OrderStatus.Rejected);
            _host.Report(new OrderStatusUpdate(ticket.OrderId, OrderStatus.Rejected, at));
        }
        _unsent.Clear();
        // Refused sales are dropped too so that nothing is asked again after shutdown.
        _refusedSales.Clear();
    }

    private OrderTicket Hold(Order order, ApprovalRole role, IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        var pricing = ApprovalPricing.Price(order, held, market);

        // AwaitingApproval until the broker hears of it: the strategy must not see Submitted for an order the
        // broker does not have.
        var ticket = new OrderTicket(order.Id);
        ticket.SetStatus(OrderStatus.AwaitingApproval);

        _gate.Add(new ApprovalAction(ApprovalActionKind.Submit, order, role, NewNetLimit: null, pricing));
        _unsent.Add(new Entry(ticket, order, role));
        return ticket;
    }

    /// <summary>
    /// Hands the prompt's orders to the broker, enforcing the run's limits first.
    /// </summary>
    private void Send(ApprovalPrompt prompt, IReadOnlyDictionary<IInstrument, int> held, DateTimeOffset at)
    {
        // A position can have been closed or reversed elsewhere between the prompt and the answer. A closing
        // order would then close nothing, or open something nobody asked for, so the whole prompt is refused
        // before any of it is sent.
        var changed = prompt.Actions.Where(a => a is { Kind: ApprovalActionKind.Submit, Role: ApprovalRole.Close or ApprovalRole.StopLoss or ApprovalRole.Liquidate }
                                             && !ShutdownTriage.ClosesOnly(a.Order, held)).ToList();

        if (changed.Count > 0)
        {
            foreach (var action in changed)
                _logger.Error($"Approved order {action.Order.Id} was not sent: the position it was meant to close has changed.");

            // Every action in the prompt is reported as not sent, including any that were still
            // valid, because the prompt is refused whole.
            ReportSent(prompt, NoneSent(prompt, "positionChanged"));
            Refuse(prompt, at);
            return;
        }

        // Every submit except a liquidation is checked against the run's limits before anything is sent.
        try
        {
            // Liquidations skip the limit check: a sale during wind-down must not be blocked by
            // the limits it reduces.
            foreach (var action in prompt.Actions.Where(a => a is { Kind: ApprovalActionKind.Submit, Role: not ApprovalRole.Liquidate }))
                _host.EnforceLimits(action.Order);
        }
        catch (LiveLimitBreachedException)
        {
            ReportSent(prompt, NoneSent(prompt, "limit"));
            // Nothing has been sent yet at this point, so the prompt is reported as wholly unsent
            // before the breach propagates.
            throw;
        }

        // When a later order fails at the broker, the ones already sent stand; the rest are reported as not sent.
        var results = new List<ApprovalSendResult>(prompt.Actions.Count);
        try
        {
            foreach (var action in prompt.Actions)
                results.Add(SendOne(action)
                    ? new ApprovalSendResult(action.Order.Id, true, Reason: null)
                    : new ApprovalSendResult(action.Order.Id, false, "orderGone"));
        }
        catch
        {
            // results.Count is the number already handled, so Skip picks out the failing action
            // and the ones after it as brokerError.
            results.AddRange(prompt.Actions.Skip(results.Count).Select(a => new ApprovalSendResult(a.Order.Id, false, "brokerError")));
            ReportSent(prompt, results);
            throw;
        }

        ReportSent(prompt, results);
    }

    /// <summary>
    /// Performs one approved action: a submit of a still-held order, a reprice of a still-working order, or
    /// an approved cancel. False when the target is gone, so the caller can say why nothing was done.
    /// </summary>
    private bool SendOne(ApprovalAction action)
    {
        var id = action.Order.Id;
        switch (action.Kind)
        {
            case ApprovalActionKind.Submit when Unsent(id) is { } unsent:
                var ticket = _provider.Submit(action.Order);
                // Moved to _sent only after _provider.Submit returns, so a throwing submit leaves
                // the entry held and unsent.
                _unsent.Remove(unsent);
                unsent.Order = action.Order;
                // The broker's initial status replaces AwaitingApproval on the strategy's own ticket
                // rather than a new ticket.
                unsent.Ticket.SetStatus(ticket.Status);
                // Indexer, not Add: a repeated id overwrites instead of throwing.
                _sent[id] = unsent;
                return true;

            case ApprovalActionKind.Modify when AtBroker(id) is { } atBroker:
                var modified = _provider.Modify(atBroker, action.NewNetLimit!.Value);
                // Null from the provider means the broker no longer has the order to reprice,
                // reported as orderGone.
                if (modified is null) return false;

                if (_sent.TryGetValue(id, out var repriced)) repriced.Order = modified;
                _host.Repriced(modified);
                return true;

            case ApprovalActionKind.Cancel when AtBroker(id) is { } atCancel:
                _provider.Cancel(atCancel);
                return true;

            default:
                return false;
        }
    }

    private static List<ApprovalSendResult> NoneSent(ApprovalPrompt prompt, string reason) =>
        prompt.Actions.Select(a => new ApprovalSendResult(a.Order.Id, false, reason)).ToList();

    private void ReportSent(ApprovalPrompt prompt, IReadOnlyList<ApprovalSendResult> results) =>
        _sink.Sent(prompt.ApprovalId, _clock.GetUtcNow(), results);

    /// <summary>
    /// Mirrors whoever was waiting: the strategy's ticket of a held submit moves to
    /// <see cref="OrderStatus.Rejected"/>, and a refused modify or cancel is reported as a refused action -
    /// the order stays working exactly as before the ask.
    /// </summary>
    private void Refuse(ApprovalPrompt prompt, DateTimeOffset at)
    {
        foreach (var action in prompt.Actions)
        {
            var orderId = action.Order.Id;
            switch (action.Kind)
            {
                // A submit whose order is no longer held, for example because it was cancelled
                // meanwhile, is skipped without a report.
                case ApprovalActionKind.Submit when Unsent(orderId) is { } unsent:
                    _unsent.Remove(unsent);
                    unsent.Ticket.SetStatus(OrderStatus.Rejected);
                    _host.Report(new OrderStatusUpdate(orderId, OrderStatus.Rejected, at));
                    // Only held liquidation submits are kept for another ask; a refused ordinary
                    // close is simply rejected.
                    if (action.Role == ApprovalRole.Liquidate) _refusedSales.Add(action.Order);
                    break;

                case ApprovalActionKind.Modify:
                    _host.Refused(new OrderActionRefused(orderId, RefusedAction.Modify, at));
                    break;

                case ApprovalActionKind.Cancel:
                    _host.Refused(new OrderActionRefused(orderId, RefusedAction.Cancel, at));
                    break;
            }
        }
    }

    /// <summary>
    /// A refused sale is asked about again while the position it was meant to sell is still held, for no
    /// more than what is still held and no more than the sale's own quantity.
    /// </summary>
    private void AskAgainToSell(IReadOnlyDictionary<IInstrument, int> held, OptionMarket market)
    {
        if (_refusedSales.Count == 0) return;

        // The list is swapped out first because Liquidate runs again below and a refusal in this
        // step adds to a fresh list.
        var refused = _refusedSales;
        _refusedSales = [];

        foreach (var sale in refused)
        {
            var leg = sale.Legs[0];
            // Held quantity signed for the sale's side: selling 5 of a holding of +3 leaves 3;
            // buying back with held -3 gives 3; a zero or wrong-signed holding gives nothing to
            // re-ask.
            var remaining = held.GetValueOrDefault(leg.Instrument) * (leg.Side == Side.Sell ? 1 : -1);
            if (remaining <= 0) continue;

            // The quantity is capped at both the sale's own size and what is still held: sale of 5
            // with 3 held asks for 3. The first leg alone is used, and the net limit is 0.
            var closing = Order.Create([new OrderLeg(leg.Instrument, leg.Side, Math.Min(remaining, leg.Quantity))], 0m);
            Liquidate(closing, held, market);
        }

        // Re-asked sales are sealed into a prompt at once rather than waiting for more orders.
        _gate.Seal();
    }

    private static ApprovalRole RoleOf(Order order, IReadOnlyDictionary<IInstrument, int> held)
    {
        if (!ShutdownTriage.ClosesOnly(order, held)) return ApprovalRole.Open;
        // An order that only reduces existing positions is a close, or a stop loss if it is a
        // Stop; anything else counts as opening.
        return order.Type == OrderType.Stop ? ApprovalRole.StopLoss : ApprovalRole.Close;
    }

    private static void RequireLimit(Order order)
    {
        if (order.Type != OrderType.Limit) throw new InvalidOperationException($"Only a Limit order can be repriced; this order is {order.Type}.");
    }

    private Entry? Unsent(Guid orderId) => _unsent.Find(e => e.Ticket.OrderId == orderId);

    /// <summary>
    /// Asks the broker's current list each time, so an order the broker has dropped is not treated
    /// as working even while still in _sent.
    /// </summary>
    private OrderTicket? AtBroker(Guid orderId) => _provider.GetOpenOrders().FirstOrDefault(t => t.OrderId == orderId);

    /// <summary>
    /// A working entry is one the broker still has: sent orders stay in <see cref="_sent"/> until
    /// the broker reports a terminal status.
    /// </summary>
    private Entry? Working(Guid orderId) => _sent.TryGetValue(orderId, out var entry) && AtBroker(orderId) is not null ? entry : null;

    private sealed class Entry(OrderTicket ticket, Order order, ApprovalRole role)
    {
        public OrderTicket Ticket { get; } = ticket;
        /// <summary>
        /// Settable because an approved revision or reprice replaces the order while the ticket
        /// stays the same.
        /// </summary>
        public Order Order { get; set; } = order;
        public ApprovalRole Role { get; } = role;
    }
}
