using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Orders;

/// <summary>
/// An order for one or more legs at one net price for the whole order: a debit is positive, a
/// credit negative, and a fill is accepted when its net is at or below <see cref="NetLimit"/>.
/// Immutable; the copies its methods return keep the same <see cref="Id"/>.
/// </summary>
public sealed record Order
{
    private Order(IReadOnlyList<OrderLeg> legs, decimal netLimit, OrderType type, TimeInForce timeInForce, decimal? stopTrigger)
    {
        Id = Guid.NewGuid();
        Legs = legs;
        NetLimit = netLimit;
        Type = type;
        TimeInForce = timeInForce;
        StopTrigger = stopTrigger;
    }

    /// <summary>A new order with its own <see cref="Id"/>.</summary>
    public static Order Create(IReadOnlyList<OrderLeg> legs, decimal netLimit, OrderType type = OrderType.Limit,
        TimeInForce timeInForce = TimeInForce.Day, decimal? stopTrigger = null)
    {
        ArgumentNullException.ThrowIfNull(legs);
        if (legs.Count == 0) throw new ArgumentException("An order needs at least one leg.", nameof(legs));
        if (type is OrderType.Stop or OrderType.StopLimit && stopTrigger is null)
            throw new ArgumentException($"A {type} order needs a stop trigger.", nameof(stopTrigger));
        return new Order(legs.ToArray(), netLimit, type, timeInForce, stopTrigger);
    }

    public Guid Id { get; }
    public IReadOnlyList<OrderLeg> Legs { get; }
    public decimal NetLimit { get; private init; }
    public OrderType Type { get; }
    public TimeInForce TimeInForce { get; }
    public decimal? StopTrigger { get; }

    /// <summary>Meant to cross the spread at once rather than rest at its limit.</summary>
    public bool Marketable { get; private init; }

    /// <summary>The same order repriced to <paramref name="netLimit"/>.</summary>
    public Order WithNetLimit(decimal netLimit) => this with { NetLimit = netLimit };

    /// <summary>
    /// The same order marked marketable, limited at <paramref name="maxNet"/> when one is given and
    /// at its own limit otherwise.
    /// </summary>
    public Order AsMarketable(decimal? maxNet) => this with { Marketable = true, NetLimit = maxNet ?? NetLimit };
}

/// <summary>One leg of an order: a positive quantity bought or sold.</summary>
public sealed record OrderLeg(IInstrument Instrument, Side Side, int Quantity)
{
    /// <summary>The quantity with the side's sign: positive to buy, negative to sell.</summary>
    public int SignedQuantity => Side == Side.Buy ? Quantity : -Quantity;
}

/// <summary>
/// The handle Submit returns for one order. The executor updates its status as the order moves;
/// a ticket is its own identity, not a value.
/// </summary>
public sealed class OrderTicket(Guid orderId)
{
    public Guid OrderId { get; } = orderId;
    public OrderStatus Status { get; private set; } = OrderStatus.New;
    public void SetStatus(OrderStatus status) => Status = status;
}

/// <summary>An order's status changed at <paramref name="Time"/>.</summary>
public sealed record OrderStatusUpdate(Guid OrderId, OrderStatus Status, DateTimeOffset Time);
