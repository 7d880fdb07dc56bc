namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>One open order returned in the OPEN_ORDERS live snapshot.</summary>
public sealed record OpenOrderMessage(
    int OrderId,
    WireContract Contract,
    string OrderType,
    decimal TotalQuantity,
    WireOrderState State,
    string Account);
