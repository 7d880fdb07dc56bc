namespace ElsaLor.Contracts;

/// <summary>
/// Per-leg payload inside a `CommitOrder` RPC. Shared wire type so the order leg can cross
/// the managed assembly boundary rather than living as a sibling record next to the bridge.
/// </summary>
/// <param name="Symbol"> Broker contract <c>localSymbol</c> (e.g. <c>"SPX  260508P07425000"</c>).</param>
/// <param name="SignedQuantity"> Signed share / contract count. Positive = long, negative = short.</param>
/// <param name="Multiplier"> Option multiplier (100 for SPX weeklies; 1 for equity-style fixture symbols).</param>
public sealed record OrderLegDto(
    string Symbol,
    int SignedQuantity,
    decimal Multiplier);
