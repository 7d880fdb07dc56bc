using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// One probe order's round trip: submit it, confirm it goes working, then either cancel it or reprice it
/// first and then cancel it. Every check is reported under the probe's prefix.
/// </summary>
public sealed class OrderLifecycleProbe
{
    private enum Stage
    {
        /// <summary>Build the order and submit it.</summary>
        Submit,

        /// <summary>Wait for the first working status, or a rejection, or the timeout.</summary>
        AwaitWorking,

        /// <summary>Reprice the working order.</summary>
        Reprice,

        /// <summary>Wait for the reprice to be accepted.</summary>
        AwaitReprice,

        /// <summary>Cancel the working order.</summary>
        Cancel,

        /// <summary>Wait for the cancellation to be confirmed.</summary>
        AwaitCancel,

        /// <summary>Every check this probe owns has been recorded.</summary>
        Done
    }

    private const string ModifySuffix = "modify";
    private const string CancelSuffix = "cancel";

    /// <summary>How long a reprice is given to settle before the order is checked again.</summary>
    private static readonly System.TimeSpan RepriceSettle = System.TimeSpan.FromSeconds(2);

    /// <summary>
    /// A probe that has reached everything it meant to test, including the case where it could not
    /// proceed. Read once per cycle.
    /// </summary>
    public bool Done => _stage == Stage.Done;

    /// <summary>True if the working order was ever filled during this probe.</summary>
    public bool Filled { get; private set; }

    /// <summary>
    /// How long to wait for the first status and for each confirmation.
    /// </summary>
    private readonly System.TimeSpan _timeout;

    /// <summary>Builds the order under test from the live contract, or explains why it could not.</summary>
    private readonly System.Func<IOptionContext, ProbeOrder> _build;
    private readonly string _prefix;
    private readonly bool _withModify;
    private Stage _stage = Stage.Submit;
    private System.DateTimeOffset _deadline;

    /// <summary>When the reprice was made, so the status check waits for the broker to answer it.</summary>
    private System.DateTimeOffset _repricedAt;

    /// <summary>The probe order's id.</summary>
    private Guid _orderId;

    /// <summary>The price the order is moved to and the broker is asked for.</summary>
    private decimal _repriceTo;

    /// <summary>True once a status callback has been seen for the order, not merely scheduled.</summary>
    private bool _statusSeen;

    /// <summary>The last status the broker reported for the order.</summary>
    private OrderStatus _lastStatus;

    /// <summary>Creates a probe that reports its checks under <paramref name="prefix"/>.</summary>
    public OrderLifecycleProbe(string prefix, bool withModify, System.TimeSpan timeout,
        System.Func<IOptionContext, ProbeOrder> build)
    {
        _prefix = prefix;
        _withModify = withModify;
        _timeout = timeout;
        _build = build;
    }

    /// <summary>Observes broker statuses, so the probe knows its order went working without polling.</summary>
    public void OnStatus(OrderStatusUpdate update)
    {
        // Updates for other orders are ignored, so one probe can share a status stream with
        // others.
        if (update.OrderId != _orderId) return;
        _statusSeen = true;
        _lastStatus = update.Status;
    }

    /// <summary>Records a fill of the probe's order.</summary>
    public void OnFill(Fill fill)
    {
        // Filled is never reset, so one fill at any stage fails noFill.
        if (fill.OrderId == _orderId) Filled = true;
    }

    /// <summary>Runs the stage the probe is in, and records any check it can now settle.</summary>
    public void Step(IOptionContext ctx, DiagnosticReport report)
    {
        // Done has no case, so Step does nothing once the probe has finished.
        switch (_stage)
        {
            case Stage.Submit: StepSubmit(ctx, report); break;
            case Stage.AwaitWorking: StepAwaitWorking(ctx, report); break;
            case Stage.Reprice: StepReprice(ctx, report); break;
            case Stage.AwaitReprice: StepAwaitReprice(ctx, report); break;
            case Stage.Cancel: StepCancel(ctx, report); break;
            case Stage.AwaitCancel: StepAwaitCancel(ctx, report); break;
        }
    }

    /// <summary>A check ID under this probe's prefix.</summary>
    private string Id(string suffix) => $"{_prefix}.{suffix}";

    /// <summary>The check IDs this probe reports, for skipping the rest when the probe cannot go on.</summary>
    public IReadOnlyList<string> Ids => _withModify ? DiagnosticChecks.Resting : DiagnosticChecks.Combo;

    private void Finish(DiagnosticReport report, string skipReason)
    {
        // The skipped IDs depend on _withModify, so the IDs a probe reports differ between resting
        // and combo probes.
        report.SkipRemaining(Ids, skipReason);
        _stage = Stage.Done;
    }

    /// <summary>Builds and submits the probe order.</summary>
    private void StepSubmit(IOptionContext ctx, DiagnosticReport report)
    {
        var order = _build(ctx);
        // With no order built, nothing is submitted and every check, including submit, is left to
        // SkipRemaining.
        if (order.Order is null)
        {
            Finish(report, order.SkipReason ?? "no usable contract");
            return;
        }
        // The id is stored before Submit so that status or fill callbacks raised during Submit are
        // not dropped by the id filter.
        _orderId = order.Order.Id;
        try
        {
            ctx.Submit(order.Order);
        }
        catch (System.Exception e)
        {
            report.Fail(Id("submit"), e.Message);
            Finish(report, "submit failed");
            return;
        }
        report.Pass(Id("submit"), order.Description);
        _repriceTo = order.RepriceTo;
        // The timeout counts from a successful submit.
        _deadline = ctx.Now + _timeout;
        _stage = Stage.AwaitWorking;
    }

    /// <summary>
    /// Waits for the order to go working. Besides a working status, the order is also required to be in
    /// <c>OpenOrders</c> before it counts.
    /// </summary>
    private void StepAwaitWorking(IOptionContext ctx, DiagnosticReport report)
    {
        // A rejection ends the probe straight away instead of waiting out the timeout. noFill
        // passes without consulting Filled.
        if (_lastStatus == OrderStatus.Rejected)
        {
            report.Pass(Id("status"), "Rejected");
            report.Fail(Id("working"), "the broker rejected the order");
            report.Pass(Id("noFill"), "no fill");
            Finish(report, "order rejected");
            return;
        }
        // _statusSeen is needed because _lastStatus starts at the enum's default value, which must
        // not count as a reported status. The order must also show up in OpenOrders.
        if (_statusSeen && IsWorking(_lastStatus) && IsOpen(ctx))
        {
            report.Pass(Id("status"), _lastStatus.ToString());
            report.Pass(Id("working"), "in OpenOrders");
            _stage = _withModify ? Stage.Reprice : Stage.Cancel;
            return;
        }
        // Until the deadline each cycle simply waits. At the deadline the status check passes if
        // any callback arrived, even if it never showed the order working.
        if (ctx.Now < _deadline) return;
        report.Record(Id("status"), _statusSeen, $"last status {_lastStatus}",
            $"no status callback within {_timeout.TotalSeconds:0}s");
        report.Fail(Id("working"), $"not working within {_timeout.TotalSeconds:0}s (last status {_lastStatus})");
        Finish(report, "order never reached working");
        // An order the broker still holds is withdrawn so it is not left live after the probe.
        PositionCloser.TryCancel(ctx, _orderId);
    }

    /// <summary>Reprices the working order to the probe's reprice price.</summary>
    private void StepReprice(IOptionContext ctx, DiagnosticReport report)
    {
        var ticket = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == _orderId);
        if (ticket is null)
        {
            // The modify check fails, but a cancel is still tried so that the order's end state
            // and noFill get recorded.
            report.Fail(Id(ModifySuffix), "order left OpenOrders before it could be repriced");
            _stage = Stage.Cancel;
            return;
        }
        try
        {
            ctx.Modify(ticket, _repriceTo);
        }
        catch (System.Exception e)
        {
            report.Fail(Id(ModifySuffix), e.Message);
            _stage = Stage.Cancel;
            return;
        }
        _repricedAt = ctx.Now;
        _stage = Stage.AwaitReprice;
    }

    /// <summary>
    /// The order is still in <c>OpenOrders</c> once the reprice has settled. While the modify is only
    /// pending, <c>OpenOrders</c> may still carry the price it had before, so this waits.
    /// </summary>
    private void StepAwaitReprice(IOptionContext ctx, DiagnosticReport report)
    {
        // This waits a fixed settle time and has no deadline of its own. Whatever the outcome, the
        // probe moves on to cancel.
        if (ctx.Now - _repricedAt < RepriceSettle) return;
        if (_lastStatus == OrderStatus.Rejected)
            report.Fail(Id(ModifySuffix), "the broker rejected the reprice");
        else if (IsOpen(ctx))
            report.Pass(Id(ModifySuffix), $"repriced to {_repriceTo:0.00}, still working");
        else
            report.Fail(Id(ModifySuffix), $"order left OpenOrders after the reprice (status {_lastStatus})");
        _stage = Stage.Cancel;
    }

    /// <summary>
    /// Cancels, but only an order that is actually out there; an order already gone is reported, not
    /// assumed cancelled.
    /// </summary>
    private void StepCancel(IOptionContext ctx, DiagnosticReport report)
    {
        var ticket = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == _orderId);
        if (ticket is null)
        {
            // An order gone before the cancel is a failed cancel check. It is not taken as
            // cancelled, and noFill is still recorded.
            report.Fail(Id(CancelSuffix), $"order was already gone before cancel (status {_lastStatus})");
            RecordNoFill(report);
            _stage = Stage.Done;
            return;
        }
        try
        {
            ctx.Cancel(ticket);
        }
        catch (System.Exception e)
        {
            report.Fail(Id(CancelSuffix), e.Message);
            RecordNoFill(report);
            _stage = Stage.Done;
            return;
        }
        // The cancel confirmation gets a fresh full timeout.
        _deadline = ctx.Now + _timeout;
        _stage = Stage.AwaitCancel;
    }

    /// <summary>
    /// The cancellation is confirmed by the order leaving <c>OpenOrders</c> with a Cancelled status.
    /// </summary>
    private void StepAwaitCancel(IOptionContext ctx, DiagnosticReport report)
    {
        if (!IsOpen(ctx))
        {
            // Leaving OpenOrders with any status other than Cancelled, such as a fill, fails the
            // check.
            report.Record(Id(CancelSuffix), _lastStatus == OrderStatus.Cancelled, "Cancelled, gone from OpenOrders",
                $"left OpenOrders as {_lastStatus}, not Cancelled");
            RecordNoFill(report);
            _stage = Stage.Done;
            return;
        }
        if (ctx.Now < _deadline) return;
        report.Fail(Id(CancelSuffix), $"no Cancelled confirmation within {_timeout.TotalSeconds:0}s (last status {_lastStatus})");
        // Every path that ends after the order went working records noFill. Earlier exits leave it
        // to SkipRemaining.
        RecordNoFill(report);
        _stage = Stage.Done;
    }

    /// <summary>The order must not have filled while it was being probed.</summary>
    private void RecordNoFill(DiagnosticReport report) =>
        report.Record(Id("noFill"), !Filled, "no fill", "order filled (it was priced not to)");

    /// <summary>Whether the order is currently among the strategy's open orders.</summary>
    private bool IsOpen(IOptionContext ctx) => ctx.OpenOrders.Any(t => t.OrderId == _orderId);

    /// <summary>Whether a status means the broker holds a live order.</summary>
    private static bool IsWorking(OrderStatus status) =>
        status is OrderStatus.Submitted or OrderStatus.PartiallyFilled;
}

/// <summary>What a probe is about to submit, or why it cannot.</summary>
/// <param name="Order">The order, or null when it could not be built from the live chain.</param>
/// <param name="Description">What was built, for the report.</param>
/// <param name="RepriceTo">The price the order is moved to before it is cancelled.</param>
/// <param name="SkipReason">Why no order was built.</param>
public sealed record ProbeOrder(Order? Order, string Description, decimal RepriceTo, string? SkipReason);
