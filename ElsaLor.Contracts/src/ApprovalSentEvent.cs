using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

/// <summary>
/// One user decision has been sent to the broker — one per Approve press. A run raises
/// this once per decision and keeps going. <see cref="ApprovalId"/> identifies the pass
/// this answers.
/// </summary>
/// <param name="ApprovalId">The pass the decision answered.</param>
/// <param name="At">Market time of the decision, ISO-8601 with offset.</param>
/// <param name="Results">What the broker did with each approved order.</param>
public sealed record ApprovalSentEvent(
    string ApprovalId,
    string At,
    IReadOnlyList<ApprovalSendResultDto> Results)
{
    /// <summary>
    /// Order -1 places the tag ahead of the positional properties, which default to 0, so readers
    /// see "type" first.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "approvalSent";
}
