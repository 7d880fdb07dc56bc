/*
 * Immutable record of a refused action on an order, with its time.
 */
using System.Collections.Concurrent;
using ElsaLor.Contracts;

namespace ElsaLor.Core.Orders;

/// <summary>
/// Record equality compares all three values, so identical refusals compare equal.
/// </summary>
public sealed record OrderActionRefused(Guid OrderId, RefusedAction Action, DateTimeOffset Time);
