namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation: terminator of a positions batch.</summary>
public sealed record PositionEndMessage;
