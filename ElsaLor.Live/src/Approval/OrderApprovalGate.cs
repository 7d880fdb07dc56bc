using ElsaLor.Core.Orders;

namespace ElsaLor.Live.Approval;

/// <summary>
/// Collects the actions of one strategy callback into a batch, seals the batch into a prompt
/// with a deadline, and resolves each open prompt from the operator's answers. Every prompt it
/// asks and every resolution it reaches goes through the sink.
/// </summary>
/// <remarks>Called from the event loop only, like the <see cref="ApprovalDesk"/> that owns it.</remarks>
internal sealed class OrderApprovalGate(OrderApproval settings, IApprovalSink sink)
{
    private readonly List<ApprovalAction> _batch = [];
    private readonly List<ApprovalPrompt> _open = [];

    public void Add(ApprovalAction action) => _batch.Add(action);

    /// <summary>Asks about the batch collected so far, if there is one.</summary>
    public void Seal()
    {
        if (_batch.Count == 0) return;
        var actions = _batch.ToList();
        _batch.Clear();
        Ask(NewPrompt(actions));
    }

    /// <summary>
    /// Puts a revised order in place of a held submit. An open prompt that asked about the old
    /// order is superseded by a new one asking about the revision; false when no submit of the
    /// order is held.
    /// </summary>
    public bool TryReviseSubmit(Guid orderId, Order revised, ActionPricing pricing)
    {
        var index = _batch.FindIndex(a => IsSubmitOf(a, orderId));
        if (index >= 0)
        {
            _batch[index] = _batch[index] with { Order = revised, Pricing = pricing };
            return true;
        }

        var prompt = OpenSubmitOf(orderId);
        if (prompt is null) return false;

        Supersede(prompt, prompt.Actions.Select(a => IsSubmitOf(a, orderId) ? a with { Order = revised, Pricing = pricing } : a).ToList());
        return true;
    }

    /// <summary>
    /// Drops a held submit. A prompt left with nothing to ask is withdrawn; one with other
    /// actions is superseded by a prompt asking about those.
    /// </summary>
    public bool TryWithdrawSubmit(Guid orderId)
    {
        if (_batch.RemoveAll(a => IsSubmitOf(a, orderId)) > 0) return true;

        var prompt = OpenSubmitOf(orderId);
        if (prompt is null) return false;

        var rest = prompt.Actions.Where(a => !IsSubmitOf(a, orderId)).ToList();
        if (rest.Count == 0) Close(prompt, ApprovalOutcome.Withdrawn);
        else Supersede(prompt, rest);
        return true;
    }

    /// <summary>
    /// Withdraws the prompts asking to modify or cancel an order that has ended, and returns
    /// them so the caller can refuse what they asked.
    /// </summary>
    public IEnumerable<ApprovalPrompt> WithdrawFor(Guid orderId)
    {
        var ended = _open.Where(p => p.Actions.Any(a => a.Kind != ApprovalActionKind.Submit && a.Order.Id == orderId)).ToList();
        foreach (var prompt in ended) Close(prompt, ApprovalOutcome.Withdrawn);
        return ended;
    }

    /// <summary>
    /// Resolves every open prompt that has an answer or has passed its deadline: an answer in
    /// time approves or rejects it, an answer after the deadline makes it late, and no answer by
    /// the deadline times it out.
    /// </summary>
    public IEnumerable<(ApprovalPrompt Prompt, ApprovalResolution Resolution)> Resolve()
    {
        foreach (var prompt in _open.ToList())
        {
            var now = settings.Clock.GetUtcNow();
            ApprovalResolution resolution;
            if (settings.Inbox.TryTake(prompt.ApprovalId, out var decision, out var receivedAt))
            {
                var outcome = receivedAt > prompt.Deadline ? ApprovalOutcome.Late
                    : decision == ApprovalDecision.Approve ? ApprovalOutcome.Approved
                    : ApprovalOutcome.Rejected;
                resolution = new ApprovalResolution(prompt.ApprovalId, outcome, now, AnswerReceivedAt: receivedAt);
            }
            else if (now >= prompt.Deadline)
                resolution = new ApprovalResolution(prompt.ApprovalId, ApprovalOutcome.TimedOut, now);
            else
                continue;

            _open.Remove(prompt);
            sink.Resolved(resolution);
            yield return (prompt, resolution);
        }
    }

    /// <summary>Reports the current quote of every order an open prompt asks about.</summary>
    public void EmitQuotes(Func<Order, (decimal? Cash, decimal? Natural)> quote)
    {
        var now = settings.Clock.GetUtcNow();
        foreach (var prompt in _open)
            sink.Quotes(prompt.ApprovalId, now, prompt.Actions.Select(a =>
            {
                var (cash, natural) = quote(a.Order);
                return new ApprovalQuote(a.Order.Id, cash, natural);
            }).ToList());
    }

    /// <summary>Withdraws every open prompt and drops the unsealed batch, at shutdown.</summary>
    public void WithdrawAll()
    {
        _batch.Clear();
        foreach (var prompt in _open.ToList()) Close(prompt, ApprovalOutcome.Withdrawn);
    }

    private static bool IsSubmitOf(ApprovalAction action, Guid orderId) =>
        action.Kind == ApprovalActionKind.Submit && action.Order.Id == orderId;

    private ApprovalPrompt? OpenSubmitOf(Guid orderId) => _open.Find(p => p.Actions.Any(a => IsSubmitOf(a, orderId)));

    private ApprovalPrompt NewPrompt(IReadOnlyList<ApprovalAction> actions)
    {
        var now = settings.Clock.GetUtcNow();
        return new ApprovalPrompt(Guid.NewGuid(), now, now + settings.Timeout, actions);
    }

    private void Ask(ApprovalPrompt prompt)
    {
        _open.Add(prompt);
        settings.Inbox.Asked(prompt.ApprovalId);
        sink.Requested(prompt);
    }

    private void Close(ApprovalPrompt prompt, ApprovalOutcome outcome, Guid? supersededBy = null)
    {
        _open.Remove(prompt);
        sink.Resolved(new ApprovalResolution(prompt.ApprovalId, outcome, settings.Clock.GetUtcNow(), SupersededBy: supersededBy));
    }

    /// <summary>Closes a prompt in favour of a new one asking about <paramref name="actions"/>.</summary>
    private void Supersede(ApprovalPrompt prompt, IReadOnlyList<ApprovalAction> actions)
    {
        // The new prompt is made first, so the old one's resolution can name it.
        var next = NewPrompt(actions);
        Close(prompt, ApprovalOutcome.Superseded, next.ApprovalId);
        Ask(next);
    }
}
