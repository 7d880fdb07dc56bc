using ElsaLor.Core.Orders;

namespace ElsaLor.Live.Approval;

/// <summary>
/// The host callbacks an <see cref="ApprovalDesk"/> needs, resolved per call. They are
/// supplied by the Live host outside <see cref="TradingCircuit"/>'s scope — the journal
/// carries the kill-switch state and the engine host carries the volatility engines and
/// the one limit pipeline — so the desk runs the same machinery the engine runs the same
/// tick.
/// </summary>
/// <param name="EnforceLimits">
/// Clamps a revised order's requested size against the account's current trading
/// capacity, firing <see cref="OrderStatus.DeniedLimits"/> on a clamp.
/// </param>
/// <param name="Repriced">
/// Applies the broker's verdict that a revised order is worth keeping at its requested
/// size, reprices it at the marketable limit its volatility engine anchors, and promotes
/// it to <see cref="OrderStatus.Open"/> with a fill history for its remainder.
/// </param>
/// <param name="Report">
/// Reports an existing order's one new status — <see cref="OrderStatus.Cancelled"/>,
/// <see cref="OrderStatus.Amended"/> or <see cref="OrderStatus.DeniedLimits"/> — moving
/// its ledger position to the queue the status declares.
/// </param>
/// <param name="Refused">
/// Reverses a refusal the broker completed autonomously before the controller's decision
/// arrived — an order already at its broker, or already terminal at it — by applying the
/// broker's outcome (fill or cancellation) through the normal reconciliation path.
/// </param>
internal sealed record ApprovalDeskHost(
    Action<Order> EnforceLimits,
    Action<Order> Repriced,
    Action<OrderStatusUpdate> Report,
    Action<OrderActionRefused> Refused);
