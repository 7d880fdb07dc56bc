/*
 * Immutable record describing one order action put up for approval, with its prices, legs, bid/ask
 * quote and max-loss figures before and after.
 */
using System.Collections.Generic;

namespace ElsaLor.Contracts;

public sealed record ApprovalActionDto(
    string Kind,
    string Role,
    string OrderId,
    string OrderType,
    string TimeInForce,
    decimal? NetLimit,
    decimal? StopTrigger,
    decimal? PreviousNetLimit,
    IReadOnlyList<ApprovalLegDto> Legs,
    decimal? Bid,
    decimal? Ask,
    MaxLossDto MaxLossBefore,
    MaxLossDto MaxLossAfter,
    decimal? UnderlyingPrice);
