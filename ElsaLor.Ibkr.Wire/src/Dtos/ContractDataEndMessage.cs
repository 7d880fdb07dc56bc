namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation: terminator of a contractDetails batch.</summary>
public sealed record ContractDataEndMessage(int ReqId);
