namespace ElsaLor.Live.Approval;

/// <summary>What a prompt asks for: submitting a new order, changing the price of
/// a live order, or cancelling one.</summary>
public enum ApprovalActionKind
{
    /// <summary>
    /// Each prompt action carries one of these kinds; Modify is the only kind whose event carries a
    /// new and a previous limit.
    /// </summary>
    Submit,
    Modify,
    Cancel,
}

/// <summary>The operator's answer.</summary>
public enum ApprovalDecision
{
    Approve,
    Reject,
}

/// <summary>How a prompt ended.</summary>
public enum ApprovalOutcome
{
    /// <summary>
    /// Late, Superseded and Withdrawn end a prompt without an operator answer applying;
    /// SupersededBy is only reported for a resolution that has one.
    /// </summary>
    Approved,
    Rejected,
    TimedOut,
    Late,
    Superseded,
    Withdrawn,
}

/// <summary>Why an order task exists.</summary>
public enum ApprovalRole
{
    Open,
    Close,
    StopLoss,
    Liquidate,
}

/// <summary>Reason codes reported with an approval send result.</summary>
public static class ApprovalSendReason
{
    public const string PositionChanged = "positionChanged";
    public const string Limit = "limit";
    public const string BrokerError = "brokerError";
    public const string OrderGone = "orderGone";
}
