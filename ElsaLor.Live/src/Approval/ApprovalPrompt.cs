/*
 * Groups the actions awaiting one approval, with request time and deadline.
 */
namespace ElsaLor.Live.Approval;

public sealed record ApprovalPrompt(
    Guid ApprovalId,
    DateTimeOffset RequestedAt,
    DateTimeOffset Deadline,
    IReadOnlyList<ApprovalAction> Actions);
