using System.Collections.Concurrent;

namespace ElsaLor.Live.Approval;

/// <summary>
/// The operator's answers, posted from the control channel's thread and taken on the engine's.
/// The first answer to a prompt stands, with the time it arrived; an answer to a prompt that is
/// unknown or already closed is kept and never read, so posting never fails.
/// </summary>
public sealed class ApprovalInbox(TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly ConcurrentDictionary<Guid, (ApprovalDecision Decision, DateTimeOffset ReceivedAt)> _answers = new();

    public void Post(Guid approvalId, ApprovalDecision decision) =>
        _answers.TryAdd(approvalId, (decision, _clock.GetUtcNow()));

    /// <summary>Takes the answer to a prompt, if one has arrived.</summary>
    internal bool TryTake(Guid approvalId, out ApprovalDecision decision, out DateTimeOffset receivedAt)
    {
        var found = _answers.TryRemove(approvalId, out var answer);
        (decision, receivedAt) = answer;
        return found;
    }
}
