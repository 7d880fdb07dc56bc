namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation conforming to <c>accountSummaryEnd(&lt;reqId&gt;)</c>.</summary>
public sealed record AccountSummaryEndMessage(int ReqId);
