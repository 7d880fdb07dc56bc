namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation: terminator of an orders batch.</summary>
public sealed record OpenOrderEndMessage;
