namespace ElsaLor.Core.Strategies;

using ElsaLor.Core.Orders;

/// <summary>
/// The order-level platform events a strategy is interested in: fills, order status changes and refused actions.
/// </summary>
public interface IOrderFlow
{
    /// <summary>A trade fill has been applied, off trading or settlement alike.</summary>
    event Action<Fill> FillApplied;

    /// <summary>An order's status changed: <see cref="OrderStatusUpdate.Status"/> names which.</summary>
    event Action<OrderStatusUpdate> StatusApplied;

    /// <summary>The book refused an action the caller asked it to take, so a host can say "rejected" instead of believing the order is parked.</summary>
    event Action<OrderActionRefused> ActionRefused;
}
