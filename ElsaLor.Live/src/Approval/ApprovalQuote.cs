/*
 * Holds an order's bid and ask, each of which may be absent.
 */
namespace ElsaLor.Live.Approval;

public sealed record ApprovalQuote(Guid OrderId, decimal? Bid, decimal? Ask);
