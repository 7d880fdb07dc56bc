namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>The durable part of an IBKR contract: the conId, with the trading class kept as a routing
/// disambiguator.</summary>
public sealed record IbkrContractRef(int ConId, string TradingClass);
