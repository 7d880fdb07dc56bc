using System.Collections.Concurrent;

namespace ElsaLor.Live.Approval;

/// <summary>
/// The operator's answers, posted from the control channel's thread and taken on the engine's.
/// The first answer to a prompt stands, with the time it arrived; an answer to a prompt already
/// closed is kept and never read, and one to a prompt never asked is refused.
/// </summary>
public sealed class ApprovalInbox(TimeProvider? clock = null)
{
    private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private readonly ConcurrentDictionary<Guid, (ApprovalDecision Decision, DateTimeOffset ReceivedAt)> _answers = new();
    private readonly ConcurrentDictionary<Guid, byte> _asked = new();

    /// <summary>False, keeping nothing, when no prompt of that id was asked.</summary>
    public bool Post(Guid approvalId, ApprovalDecision decision)
    {
        if (!_asked.ContainsKey(approvalId)) return false;
        _answers.TryAdd(approvalId, (decision, _clock.GetUtcNow()));
        return true;
    }

    /// <summary>Records a prompt as asked, before the operator can see it.</summary>
    internal void Asked(Guid approvalId) => _asked.TryAdd(approvalId, 0);

    /// <summary>Takes the answer to a prompt, if one has arrived.</summary>
    internal bool TryTake(Guid approvalId, out ApprovalDecision decision, out DateTimeOffset receivedAt)
    {
        var found = _answers.TryRemove(approvalId, out var answer);
        (decision, receivedAt) = answer;
        return found;
    }
}
