namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation: terminator of execution/commission batch requested by <c>reqExecutions</c>.</summary>
public sealed record ExecutionDataEndMessage(int ReqId);
