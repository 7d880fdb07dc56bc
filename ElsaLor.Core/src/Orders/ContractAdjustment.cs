using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Orders;

/// <summary>
/// Describes a corporate-action-driven change on an instrument: the instrument
/// that was replaced, the one that replaced it, and why.
/// </summary>
public sealed record ContractAdjustment(
    IInstrument From,
    IInstrument To,
    string Reason);
