using ElsaLor.Backtesting.Fills;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Pricing;

namespace ElsaLor.Backtesting.Execution;

/// <summary>
/// The backtest's broker. An order is first matched on the slice after it was submitted: a
/// market order crosses the spread, a limit order fills where the fill model prices it, and a
/// limit that has already rested a slice fills at its own limit. A stop or stop-limit fills
/// nothing until the legs' mid net, signed and scaled as the order's net, is at or above its
/// trigger: a debit rising to it or a credit falling to it, as a live broker triggers them. From
/// that slice on it stays triggered: a stop fills as a market order, a stop-limit as a limit.
/// Cancels and modifies take effect at the next slice. Every fill carries the commission model's
/// charge.
/// </summary>
public sealed class SimulatedExecutionProvider : IExecutionProvider
{
    private readonly IFillModel _fill;
    private readonly ICommissionModel _commission;
    private readonly List<Working> _working = new();
    private readonly List<(Guid OrderId, decimal? NewNetLimit)> _pending = new();
    private DateTimeOffset _now;

    public SimulatedExecutionProvider(IFillModel fill, ICommissionModel commission)
    {
        _fill = fill;
        _commission = commission;
    }

    /// <inheritdoc />
    public event Action<Fill>? OrderFilled;

    /// <inheritdoc />
    public event Action<OrderStatusUpdate>? OrderStatusChanged;

    /// <summary>The orders still working, in the order they were submitted.</summary>
    public IEnumerable<Order> WorkingOrders => _working.Select(w => w.Order);

    /// <summary>Every instrument a working order has a leg on.</summary>
    public IEnumerable<IInstrument> RestingOrderInstruments =>
        _working.SelectMany(w => w.Order.Legs).Select(l => l.Instrument).Distinct();

    /// <inheritdoc />
    public OrderTicket Submit(Order order)
    {
        var ticket = new OrderTicket(order.Id);
        _working.Add(new Working { Order = order, Ticket = ticket, Submitted = _now });
        Raise(ticket, OrderStatus.Submitted, _now);
        return ticket;
    }

    /// <summary>Queues a cancel of a working order; it takes effect at the next slice.</summary>
    public void Cancel(OrderTicket ticket)
    {
        if (Find(ticket.OrderId) is not null) _pending.Add((ticket.OrderId, null));
    }

    /// <summary>
    /// Queues a new net limit for a working order, taking effect at the next slice, and returns
    /// the order as it will stand; <c>null</c> when the order is no longer working.
    /// </summary>
    public Order? Modify(OrderTicket ticket, decimal newNetLimit)
    {
        if (Find(ticket.OrderId) is not { } working) return null;
        _pending.Add((ticket.OrderId, newNetLimit));
        return working.Order.WithNetLimit(newNetLimit);
    }

    /// <inheritdoc />
    public IReadOnlyList<OrderTicket> GetOpenOrders() => _working.Select(w => w.Ticket).ToList();

    /// <summary>
    /// Applies the queued cancels and modifies, then matches every working order against
    /// <paramref name="market"/>, in submission order.
    /// </summary>
    public void ProcessSlice(IMarketPrices market, DateTimeOffset now)
    {
        ApplyCancels(now);
        foreach (var working in _working.ToList())
        {
            if (!_working.Contains(working)) continue;
            var quote = TryFill(working, market);
            working.Matched = true;
            if (quote is null) continue;
            var order = working.Order;
            var fill = new Fill(order.Id, now, quote.Legs, quote.NetPrice, _commission.Commission(order)) { Origin = FillOrigin.Order };
            End(working);
            working.Ticket.SetStatus(OrderStatus.Filled);
            OrderFilled?.Invoke(fill);
            OrderStatusChanged?.Invoke(new OrderStatusUpdate(order.Id, OrderStatus.Filled, now));
        }
    }

    /// <summary>
    /// The price <paramref name="working"/> fills at on <paramref name="market"/>, or <c>null</c>
    /// when it does not fill there.
    /// </summary>
    private FillQuote? TryFill(Working working, IMarketPrices market)
    {
        var order = working.Order;
        // A stop-limit rests as a limit only from the slice after its trigger.
        var rested = working.Matched && (order.Type != OrderType.StopLimit || working.Triggered);
        if (order.Type is OrderType.Stop or OrderType.StopLimit
            && !(working.Triggered |= MidNet(order, market) >= order.StopTrigger)) return null;
        if (order.Type is OrderType.Market or OrderType.Stop) return MarketableFill.TryCross(order, market);
        var quote = _fill.TryFill(order, market);
        // A limit that rested fills at its limit, not at the better price the market moved to.
        return quote is not null && rested && !order.Marketable ? RestingLimitFill.AtLimit(quote, order.NetLimit) : quote;
    }

    /// <summary>The legs' mid net, as the order's net is signed and scaled; <c>null</c> when a leg has no mid.</summary>
    private static decimal? MidNet(Order order, IMarketPrices market) =>
        order.Legs.Aggregate((decimal?)0m, (net, l) => net + market.GetQuote(l.Instrument)?.Mid * l.SignedQuantity);

    /// <summary>Applies the queued cancels and modifies without matching anything: the closing snapshot's step.</summary>
    public void ApplyCancels(DateTimeOffset now)
    {
        _now = now;
        var pending = _pending.ToList();
        _pending.Clear();
        foreach (var (orderId, newNetLimit) in pending)
        {
            if (Find(orderId) is not { } working) continue;
            if (newNetLimit is { } limit)
            {
                working.Order = working.Order.WithNetLimit(limit);
                Raise(working.Ticket, OrderStatus.Submitted, now);
                continue;
            }
            End(working);
            Raise(working.Ticket, OrderStatus.Cancelled, now);
        }
    }

    /// <summary>Cancels at once every working order with a leg on <paramref name="instrument"/>, returning their tickets.</summary>
    public IEnumerable<OrderTicket> CancelOrdersOn(IInstrument instrument, DateTimeOffset now) =>
        EndWhere(w => w.Order.Legs.Any(l => l.Instrument.Equals(instrument)), OrderStatus.Cancelled, now)
            .Select(w => w.Ticket).ToList();

    /// <summary>
    /// Expires every working Day order at <paramref name="close"/>, returning those never matched
    /// against a slice with the time each was submitted.
    /// </summary>
    public IEnumerable<(OrderTicket Ticket, DateTimeOffset Submitted)> ExpireDayOrders(DateTimeOffset close) =>
        EndWhere(w => w.Order.TimeInForce == TimeInForce.Day, OrderStatus.Expired, close)
            .Where(w => !w.Matched).Select(w => (w.Ticket, w.Submitted)).ToList();

    /// <summary>
    /// Expires every working order with a leg on a contract that expired by
    /// <paramref name="settledBy"/>, returning their tickets.
    /// </summary>
    public IEnumerable<OrderTicket> ExpireOrdersOnExpiredInstruments(DateOnly settledBy, DateTimeOffset now) =>
        EndWhere(w => w.Order.Legs.Any(l => l.Instrument is IExpiringInstrument { } e && e.Expiry <= settledBy), OrderStatus.Expired, now)
            .Select(w => w.Ticket).ToList();

    /// <summary>Ends every working order that <paramref name="ends"/> picks, raising <paramref name="status"/> for each.</summary>
    private List<Working> EndWhere(Func<Working, bool> ends, OrderStatus status, DateTimeOffset now)
    {
        var ended = _working.Where(ends).ToList();
        foreach (var working in ended)
        {
            End(working);
            Raise(working.Ticket, status, now);
        }
        return ended;
    }

    private Working? Find(Guid orderId) => _working.FirstOrDefault(w => w.Ticket.OrderId == orderId);

    private void End(Working working) => _working.Remove(working);

    private void Raise(OrderTicket ticket, OrderStatus status, DateTimeOffset now)
    {
        ticket.SetStatus(status);
        OrderStatusChanged?.Invoke(new OrderStatusUpdate(ticket.OrderId, status, now));
    }

    /// <summary>A working order, the ticket it was given, when it was submitted, whether a slice has matched it yet, and whether its stop has triggered.</summary>
    private sealed class Working
    {
        public required Order Order { get; set; }
        public required OrderTicket Ticket { get; init; }
        public required DateTimeOffset Submitted { get; init; }
        public bool Matched { get; set; }
        public bool Triggered { get; set; }
    }
}
