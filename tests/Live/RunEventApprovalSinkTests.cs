/*
 * Checks that RunEventApprovalSink turns an ApprovalPrompt into one ApprovalRequestedEvent, and
 * which net limit each action shows.
 */
using ElsaLor.Contracts;
using ElsaLor.Core.Orders;
using ElsaLor.Live.Approval;
using ElsaLor.Options;

namespace ElsaLor.Tests.Live;

public class RunEventApprovalSinkTests
{
    /// <summary>
    /// Collects every event written, in order.
    /// </summary>
    sealed class Events : IRunEventSink
    {
        public readonly List<object> Written = [];
        public void Write(object evt) => Written.Add(evt);
    }

    [Fact]
    public void A_prompt_shows_a_limit_orders_limit_and_none_for_market_or_marketable_orders()
    {
        var call = new OptionContract(Root.SPXW, new DateOnly(2024, 6, 21), 5400m, Right.Call);
        var limit = Order.Create([new OrderLeg(call, Side.Buy, 1)], 2.00m);
        // A limit order, the same order made marketable at 2.50, and a market order.
        Order[] orders = [limit, limit.AsMarketable(2.50m), Order.Create([new OrderLeg(call, Side.Buy, 1)], 0m, OrderType.Market)];
        var loss = new MaxLoss(MaxLossKind.Unlimited);
        var events = new Events();

        new RunEventApprovalSink(events).Requested(new ApprovalPrompt(Guid.NewGuid(), DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch,
            orders.Select(o => new ApprovalAction(ApprovalActionKind.Submit, o, ApprovalRole.Close, null,
                new ActionPricing(null, null, loss, loss, null))).ToList()));

        var prompt = Assert.IsType<ApprovalRequestedEvent>(Assert.Single(events.Written));
        // Only the plain limit order shows its limit. The marketable order shows null even though
        // it carries a price, and so does the market order.
        Assert.Equal([2.00m, null, null], prompt.Actions.Select(a => a.NetLimit));
    }
}
