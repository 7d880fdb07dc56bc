/*
 * Event announcing an approval request, with its deadline and the actions awaiting a decision.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record ApprovalRequestedEvent(
    string ApprovalId,
    string RequestedAt,
    string Deadline,
    IReadOnlyList<ApprovalActionDto> Actions)
{
    /// <summary>
    /// The negative order puts the fixed type tag first in serialized JSON.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "approvalRequested";
}
