/*
 * Immutable record pairing a market rule id with its read-only list of PriceIncrementEntry values.
 */
using System.Collections.Generic;

namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record MarketRuleMessage(
    int MarketRuleId,
    IReadOnlyList<PriceIncrementEntry> Increments);
