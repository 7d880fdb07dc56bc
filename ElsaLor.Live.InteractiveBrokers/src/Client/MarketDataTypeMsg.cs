namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// The negotiated market-data type per reqId: Live (1), Frozen (2),
/// Delayed (3), DelayedFrozen (4).
/// </summary>
public sealed record MarketDataTypeMsg(int ReqId, IbkrMarketDataType Type);
