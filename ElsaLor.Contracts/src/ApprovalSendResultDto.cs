namespace ElsaLor.Contracts;

/// <summary>One send attempt's outcome — the wire echo of a core SendResult.</summary>
/// <param name="OrderId">The strategy's order id (may be empty for an unmatched result).</param>
/// <param name="Sent">Whether the broker accepted the order.</param>
/// <param name="Reason">The refusal reason when not Sent (empty when Sent).</param>
public sealed record ApprovalSendResultDto(
    string OrderId,
    bool Sent,
    string Reason);
