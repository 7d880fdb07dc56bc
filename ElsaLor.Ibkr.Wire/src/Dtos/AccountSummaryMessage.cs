namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Variation conforming to <c>accountSummary(&lt;reqId&gt;, &lt;account&gt;, &lt;tag&gt;, &lt;value&gt;, &lt;currency&gt;)</c>.</summary>
public sealed record AccountSummaryMessage(int ReqId, string? Account, string? Tag, string? Value, string? Currency);
