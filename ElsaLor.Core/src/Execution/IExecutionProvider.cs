using System;
using System.Collections.Generic;
using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Execution;

/// <summary>
/// Broker or simulator surface. Fills and status changes arrive through events, separately from the
/// ticket Submit returns.
/// </summary>
public interface IExecutionProvider
{
    OrderTicket Submit(Order order);
    void Cancel(OrderTicket ticket);
    /// <summary>
    /// Replaces the net limit of an open order.
    /// </summary>
    /// <param name="ticket">The open order to modify.</param>
    /// <param name="newNetLimit">The new net limit.</param>
    /// <returns>The updated order, or null when it was not repriced.</returns>
    Order? Modify(OrderTicket ticket, decimal newNetLimit);
    IReadOnlyList<OrderTicket> GetOpenOrders();
    event Action<Fill> OrderFilled;
    event Action<OrderStatusUpdate> OrderStatusChanged;
}
