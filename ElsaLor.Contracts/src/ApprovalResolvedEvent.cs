/*
 * Event recording an approval's outcome, when it resolved, when the answer arrived, and a
 * SupersededBy reference.
 */
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record ApprovalResolvedEvent(
    string ApprovalId,
    string Outcome,
    string ResolvedAt,
    string AnswerReceivedAt,
    string SupersededBy)
{
    /// <summary>
    /// Serialized first, so readers can identify the event kind before anything else.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "approvalResolved";
}
