/*
 * Immutable bid and ask snapshot for one order; either price may be null.
 */
namespace ElsaLor.Contracts;

public sealed record ApprovalQuoteDto(
    string OrderId,
    decimal? Bid,
    decimal? Ask);
