/*
 * Immutable pair of doubles, a low edge and an increment, held in MarketRuleMessage increment
 * lists.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record PriceIncrementEntry(double LowEdge, double Increment);
