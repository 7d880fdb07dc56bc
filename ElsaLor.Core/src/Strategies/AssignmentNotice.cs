using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// An option assigned before expiry: how many contracts, what they delivered, and whether the
/// option had expired by the time the assignment was seen.
/// </summary>
public sealed record AssignmentNotice(IInstrument Option, int AssignedQuantity, IInstrument Delivered, int DeliveredQuantity, bool Expired);
