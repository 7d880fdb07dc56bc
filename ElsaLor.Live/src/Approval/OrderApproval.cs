namespace ElsaLor.Live.Approval;

/// <summary>
/// The approval step of a run: how long the operator has to answer a prompt, where the answers
/// arrive, and the clock both are measured on.
/// </summary>
public sealed record OrderApproval(TimeSpan Timeout, ApprovalInbox Inbox, TimeProvider Clock);

/// <summary>
/// What became of one approved order when it was sent; Reason is one of
/// <see cref="ApprovalSendReason"/> when it was not sent, null when it was.
/// </summary>
public sealed record ApprovalSendResult(Guid OrderId, bool Sent, string? Reason);
