namespace ElsaLor.Contracts;

/// <summary>
/// One open broker position. Mirrors <c>Tcp.LivePositionDto</c> in the web app — the console
/// reads <c>Id</c>-independent fields only (Symbol / Quantity / AveragePrice / Mark /
/// UnrealizedPnl) because the console has no use for the broker's internal id. Multiplier,
/// Mark, and UnrealizedPnl are populated by the wire projection from the live IB
/// `PositionSnapshot` rows; values may be null when the broker hasn't streamed a tick for the
/// contract yet, so the console renders dashes defensively.
/// </summary>
/// <param name="Symbol"> Broker contract localSymbol.</param>
/// <param name="Quantity"> Signed share / contract count from the broker's point of view (positive = long).</param>
/// <param name="AveragePrice"> Volume-weighted average open price in the contract's native quote currency.</param>
/// <param name="Mark"> Last broker mark for this contract.</param>
/// <param name="UnrealizedPnl"> Unrealised P&amp;L in the portfolio currency.</param>
/// <param name="Multiplier"> Option multiplier (100 for SPX weeklies; 1 for the underlying or when unknown). The
/// console uses this to surface per-contract notional.</param>
public sealed record LivePositionDto(
    string Symbol,
    int Quantity,
    decimal AveragePrice,
    decimal? Mark,
    decimal? UnrealizedPnl,
    decimal Multiplier);
