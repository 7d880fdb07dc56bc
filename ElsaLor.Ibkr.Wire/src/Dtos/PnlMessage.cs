/*
 * Immutable record carrying a request id and three double-valued profit-and-loss figures; equality
 * compares all four.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record PnlMessage(int ReqId, double DailyPnL, double UnrealizedPnL, double RealizedPnL);
