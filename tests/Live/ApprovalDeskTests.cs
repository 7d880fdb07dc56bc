/*
 * Tests the approval flow. ApprovalDesk holds each submitted order behind a prompt, the test
 * answers through ApprovalInbox, and each Step acts on answers and deadlines, sending through
 * Broker and reporting to Sink. The inbox, OrderApproval and the tests share one Clock, so moving
 * Clock.Now moves every deadline check. Prompts time out after 60 seconds.
 */
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Live.Approval;
using ElsaLor.Options;

namespace ElsaLor.Tests.Live;

public class ApprovalDeskTests
{
    /// <summary>
    /// An empty position map, passed wherever the desk asks for current holdings.
    /// </summary>
    static readonly IReadOnlyDictionary<IInstrument, int> Flat = new Dictionary<IInstrument, int>();
    static readonly OptionContract Call = new(Root.SPXW, new DateOnly(2024, 6, 21), 5400m, Right.Call);

    readonly Clock _clock = new();
    readonly ApprovalInbox _inbox;
    readonly Broker _broker = new();
    readonly Sink _sink = new();
    readonly ApprovalDesk _desk;
    readonly Order _order = Order.Create([new OrderLeg(Call, Side.Buy, 1)], 2.00m);

    public ApprovalDeskTests()
    {
        _inbox = new ApprovalInbox(_clock);
        // The 60-second timeout and the shared clock set the deadline that the timeout tests
        // probe. The host's four callbacks do nothing.
        _desk = new ApprovalDesk(new OrderApproval(TimeSpan.FromSeconds(60), _inbox, _clock), _sink, _broker,
            new ApprovalDeskHost(_ => { }, _ => { }, _ => { }, _ => { }), NullStrategyLogger.Instance);
    }

    OrderTicket Hold()
    {
        // Submit returns the ticket at once, and Seal follows before any Step.
        var ticket = _desk.Submit(_order, Flat, null!);
        _desk.Seal();
        return ticket;
    }

    void Step() => _desk.Step(null!, Flat);

    /// <summary>
    /// Answers the newest prompt, so after a Modify it targets the revision.
    /// </summary>
    void Answer(ApprovalDecision decision) => _inbox.Post(_sink.Prompts[^1].ApprovalId, decision);

    [Fact]
    public void A_held_order_is_sent_only_once_it_is_approved()
    {
        var ticket = Hold();
        // With no answer yet, a Step sends nothing and the ticket stays AwaitingApproval.
        Step();
        Assert.Empty(_broker.Submitted);
        Assert.Equal(OrderStatus.AwaitingApproval, ticket.Status);

        Answer(ApprovalDecision.Approve);
        Step();

        // The approved order reaches the broker as the same instance. The sink gets one Approved
        // resolution and one successful send result.
        Assert.Same(_order, Assert.Single(_broker.Submitted));
        Assert.Equal(OrderStatus.Submitted, ticket.Status);
        Assert.Equal(ApprovalOutcome.Approved, Assert.Single(_sink.Resolutions).Outcome);
        Assert.True(Assert.Single(_sink.Sent).Sent);
    }

    [Fact]
    public void A_rejected_order_leaves_its_ticket_rejected()
    {
        var ticket = Hold();
        Answer(ApprovalDecision.Reject);
        Step();

        Assert.Empty(_broker.Submitted);
        Assert.Equal(OrderStatus.Rejected, ticket.Status);
        Assert.Equal(ApprovalOutcome.Rejected, Assert.Single(_sink.Resolutions).Outcome);
    }

    [Fact]
    public void An_unanswered_prompt_times_out_at_its_deadline()
    {
        var ticket = Hold();
        // At 59 seconds the prompt is still open. One more second reaches the 60-second deadline,
        // which resolves the prompt as TimedOut and the ticket as Rejected.
        _clock.Now += TimeSpan.FromSeconds(59);
        Step();
        Assert.Empty(_sink.Resolutions);

        _clock.Now += TimeSpan.FromSeconds(1);
        Step();

        Assert.Equal(ApprovalOutcome.TimedOut, Assert.Single(_sink.Resolutions).Outcome);
        Assert.Equal(OrderStatus.Rejected, ticket.Status);
        Assert.Empty(_broker.Submitted);
    }

    [Fact]
    public void An_approval_that_arrives_after_the_deadline_is_late_and_sends_nothing()
    {
        var ticket = Hold();
        // The answer is posted at 61 seconds, after the deadline but before any Step, and is
        // reported as Late rather than TimedOut.
        _clock.Now += TimeSpan.FromSeconds(61);
        Answer(ApprovalDecision.Approve);
        Step();

        Assert.Equal(ApprovalOutcome.Late, Assert.Single(_sink.Resolutions).Outcome);
        Assert.Equal(OrderStatus.Rejected, ticket.Status);
        Assert.Empty(_broker.Submitted);
    }

    [Fact]
    public void A_revised_submit_supersedes_the_open_prompt_and_the_revision_is_sent()
    {
        var ticket = Hold();
        var first = _sink.Prompts[0];

        // Modify with a new limit opens a second prompt and resolves the first as Superseded,
        // linked to the second through SupersededBy.
        var revised = _desk.Modify(_order.Id, 2.50m, Flat, null!);

        var second = _sink.Prompts[1];
        var superseded = Assert.Single(_sink.Resolutions);
        Assert.Equal((first.ApprovalId, ApprovalOutcome.Superseded, second.ApprovalId),
            (superseded.ApprovalId, superseded.Outcome, superseded.SupersededBy));

        // Approving the superseded prompt afterwards sends nothing.
        _inbox.Post(first.ApprovalId, ApprovalDecision.Approve);
        Step();
        Assert.Empty(_broker.Submitted);

        Answer(ApprovalDecision.Approve);
        Step();

        // Approving the revision sends the revised order at the new 2.50 limit, and the original
        // ticket moves to Submitted.
        Assert.Equal(revised, Assert.Single(_broker.Submitted));
        Assert.Equal(2.50m, _broker.Submitted[0].NetLimit);
        Assert.Equal(OrderStatus.Submitted, ticket.Status);
    }
}
