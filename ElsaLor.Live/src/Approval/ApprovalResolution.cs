/*
 * Records an approval's outcome and time, optionally the answer time and superseding id.
 */
namespace ElsaLor.Live.Approval;

public sealed record ApprovalResolution(
    Guid ApprovalId,
    ApprovalOutcome Outcome,
    DateTimeOffset ResolvedAt,
    DateTimeOffset? AnswerReceivedAt = null,
    Guid? SupersededBy = null);
