namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>One position in the POSITION_DATA live snapshot.</summary>
public sealed record PositionMessage(
    string Account,
    WireContract Contract,
    decimal Position,
    double AvgCost);
