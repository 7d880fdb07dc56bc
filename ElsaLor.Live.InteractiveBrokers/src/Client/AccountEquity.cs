namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// An account's NetLiquidation value with its currency.
/// </summary>
public sealed record AccountEquity(string Account, decimal Value, string Currency);
