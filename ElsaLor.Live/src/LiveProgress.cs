namespace ElsaLor.Live;

/// <summary>What a live run reports as it goes.</summary>
public sealed record LiveProgress(DateTimeOffset Timestamp, decimal Equity, int FillCount);
