/*
 * Immutable records carry operator requests: submit a multi-leg order, change an existing order's
 * net limit, or cancel an order by its Guid.
 */
using ElsaLor.Core.Orders;

namespace ElsaLor.Options;

public sealed record OperatorLeg(Root Root, DateOnly Expiry, decimal Strike,
                                 Right Right, int SignedQuantity);

public abstract record OperatorCommand;

/// <summary>
/// StopTrigger is nullable, so a submit command can omit a trigger.
/// </summary>
public sealed record SubmitOrderCommand(
    IReadOnlyList<OperatorLeg> Legs,
    decimal NetLimit,
    OrderType Type,
    TimeInForce TimeInForce,
    decimal? StopTrigger) : OperatorCommand;

public sealed record ModifyOrderCommand(Guid OrderId, decimal NetLimit) : OperatorCommand;

public sealed record CancelOrderCommand(Guid OrderId) : OperatorCommand;
