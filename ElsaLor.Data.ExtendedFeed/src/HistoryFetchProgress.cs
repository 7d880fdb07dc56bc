namespace ElsaLor.Data.ExtendedFeed;

/// <summary>How far a history fetch has got: days walked, days served, and days in all.</summary>
public readonly record struct HistoryFetchProgress(int DaysWalked, int DaysServed, int DaysTotal);
