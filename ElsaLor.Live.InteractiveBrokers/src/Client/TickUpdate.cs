/*
 * Tick update records where price, size, greeks and each greek value are nullable, so any may be
 * absent.
 */
namespace ElsaLor.Live.InteractiveBrokers.Client;

public sealed record TickUpdate(int ReqId, TickKind Kind, decimal? Price, int? Size, TickGreeks? Greeks = null);

public sealed record TickGreeks(double? Delta, double? Gamma, double? Vega, double? Theta, double? ImpliedVol);
