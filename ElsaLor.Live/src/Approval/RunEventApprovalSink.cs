/*
 * Turns approval prompts, resolutions, quotes and send results into run events written to the
 * injected event sink. Ids become strings, timestamps become round-trip "o" text, and enum names
 * become camelCase wire names. Each interface method builds one event and writes it at once.
 * Prompt actions are flattened through Action, which maps legs and max-loss figures through the
 * private helpers.
 */
using ElsaLor.Contracts;
using ElsaLor.Options;

namespace ElsaLor.Live.Approval;

public sealed class RunEventApprovalSink : IApprovalSink
{
    private readonly IRunEventSink _events;
    public RunEventApprovalSink(IRunEventSink events) { _events = events; }

    public void Requested(ApprovalPrompt prompt) =>
        _events.Write(new ApprovalRequestedEvent(
            prompt.ApprovalId.ToString(), prompt.RequestedAt.ToString("o"),
            prompt.Deadline.ToString("o"), prompt.Actions.Select(Action).ToList()));

    public void Resolved(ApprovalResolution resolution) =>
        _events.Write(new ApprovalResolvedEvent(
            resolution.ApprovalId.ToString(), Camel(resolution.Outcome.ToString()), resolution.ResolvedAt.ToString("o"),
            resolution.AnswerReceivedAt?.ToString("o"), resolution.SupersededBy?.ToString()));

    public void Quotes(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalQuote> quotes) =>
        _events.Write(new ApprovalQuotesEvent(approvalId.ToString(), at.ToString("o"),
            quotes.Select(q => new ApprovalQuoteDto(q.OrderId.ToString(), q.Bid, q.Ask)).ToList()));

    public void Sent(Guid approvalId, DateTimeOffset at, IReadOnlyList<ApprovalSendResult> results) =>
        _events.Write(new ApprovalSentEvent(approvalId.ToString(), at.ToString("o"),
            results.Select(r => new ApprovalSendResultDto(r.OrderId.ToString(), r.Sent, r.Reason)).ToList()));

    /// <summary>
    /// Market orders and marketable orders show no limit. Only non-marketable orders of other types
    /// report their net limit, so the limit field is null whenever the order would cross the spread
    /// anyway.
    /// </summary>
    private static decimal? LimitShown(ElsaLor.Core.Orders.Order order) => order.Type switch
    {
        ElsaLor.Core.Orders.OrderType.Market => null,
        _ when order.Marketable => null,
        _ => order.NetLimit,
    };

    private static ApprovalActionDto Action(ApprovalAction a)
    {
        // For a Modify action the shown limit is the requested new net limit, and the order's
        // current net limit is passed as the previous one. Submit and Cancel pass null for the
        // previous limit.
        var o = a.Order; var modify = a.Kind == ApprovalActionKind.Modify;
        return new ApprovalActionDto(
            Camel(a.Kind.ToString()), Camel(a.Role.ToString()), o.Id.ToString(),
            Camel(o.Type.ToString()), Camel(o.TimeInForce.ToString()),
            modify ? a.NewNetLimit : LimitShown(o),
            o.StopTrigger,
            modify ? o.NetLimit : null,
            o.Legs.Select(Leg).ToList(),
            a.Pricing.Bid, a.Pricing.Ask, Loss(a.Pricing.Before, a.Pricing.Basis), Loss(a.Pricing.After, a.Pricing.Basis),
            a.Pricing.Underlying);
    }

    private static ApprovalLegDto Leg(ElsaLor.Core.Orders.OrderLeg leg)
    {
        // Expiry, strike and right are filled only when the instrument is an OptionContract. Any
        // other instrument gets null for all three.
        var option = leg.Instrument as OptionContract;
        return new ApprovalLegDto(
            RunEventMapping.Symbol(leg.Instrument),
            leg.Side == ElsaLor.Core.Orders.Side.Buy ? "buy" : "sell",
            leg.Quantity, leg.Instrument.Multiplier,
            option is null ? null : option.Expiry.ToString("yyyy-MM-dd"),
            option?.Strike, RightOf(option));
    }

    /// <summary>
    /// Any non-null right other than Call is reported as "put".
    /// </summary>
    private static string? RightOf(OptionContract? option) => option?.Right switch
    {
        null => null,
        ElsaLor.Options.Right.Call => "call",
        _ => "put",
    };

    /// <summary>
    /// A null basis leaves the loss's basis field null rather than defaulting it.
    /// </summary>
    private static MaxLossDto Loss(MaxLoss loss, PriceBasis? basis) =>
        new(Camel(loss.Kind.ToString()), loss.Dollars, basis.HasValue ? Camel(basis.Value.ToString()) : null);

    // Enum → contract-codec wire name: camelCase both halves ("stopLimit", "notCalculated").
    private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}
