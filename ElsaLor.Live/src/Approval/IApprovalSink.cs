using ElsaLor.Contracts;

namespace ElsaLor.Live.Approval;

/// <summary>Presentation hook for approval prompts and their results.</summary>
public interface IApprovalSink
{
    /// <summary>
    /// Every prompt passed here is meant to be matched later by a Resolved call with the same
    /// approval id.
    /// </summary>
    void Requested(ApprovalPrompt prompt);
    void Resolved(ApprovalResolution resolution);

    /// <summary>Reports live quotes for the orders of a prompt.</summary>
    void Quotes(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalQuote> quotes);

    /// <summary>Reports the send result for the orders of a prompt.</summary>
    void Sent(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalSendResult> results);
}
