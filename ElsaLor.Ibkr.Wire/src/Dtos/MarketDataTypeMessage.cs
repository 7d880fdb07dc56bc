/*
 * Immutable message pairing a request id with an integer market data type.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record MarketDataTypeMessage(int ReqId, int Type);
