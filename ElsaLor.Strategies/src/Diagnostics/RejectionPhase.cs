using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// "Does the broker visibly reject an order you know will be rejected?"
/// </summary>
/// <remarks>
/// <para>
/// Two probes, each chosen to be rejected <i>by construction</i>:
/// </para>
/// <list type="bullet">
///   <item>
///     A <b>zero-priced buy</b>: a single put bought for a debit of zero.
///     The broker is expected to answer it Rejected.
///   </item>
///   <item>
///     An <b>unlistable strike</b>: a put on the same root and expiry at a
///     strike no chain lists. Either a throw at submission or a rejection
///     counts as a detection.
///   </item>
/// </list>
/// <para>
/// The phase waits until both probes are decided or the phase timeout has
/// passed. It then records both checks and cancels any probe still resting.
/// </para>
/// </remarks>
public sealed class RejectionPhase : IDiagnosticPhase
{
    // A number that no live strike could plausibly be.
    private const decimal UnlistableStrike = 1m;

    private readonly BrokerDiagnosticsParams _p;
    private readonly TimeSpan _timeout;

    private Stage _stage = Stage.Submit;
    private DateTimeOffset _deadline;

    private readonly Probe _price = new() { Id = "reject.price" };
    private readonly Probe _unknown = new() { Id = "reject.unknownContract" };

    public RejectionPhase(BrokerDiagnosticsParams p)
    {
        _p = p;
        // Converted once; with PhaseTimeoutSeconds of 30, the probes get 30 seconds from
        // submission before both checks are recorded anyway.
        _timeout = TimeSpan.FromSeconds(p.PhaseTimeoutSeconds);
    }

    public IReadOnlyList<string> CheckIds => DiagnosticChecks.Reject;

    public void OnStatus(OrderStatusUpdate update)
    {
        Probe[] probes = [_price, _unknown];
        foreach (Probe probe in probes)
        {
            // Updates for any other order are ignored, and only the latest status of each probe is
            // kept.
            if (probe.OrderId != update.OrderId) continue;
            probe.StatusSeen = true;
            probe.LastStatus = update.Status;
        }
    }

    /// <summary>
    /// Once Done, further calls do nothing, so checks are recorded and cancels sent only once.
    /// </summary>
    public PhaseState Step(IOptionContext ctx, DiagnosticReport report) => _stage switch
    {
        Stage.Submit => StepSubmit(ctx, report),
        Stage.Await => StepAwait(ctx, report),
        _ => PhaseState.Done,
    };

    private PhaseState StepSubmit(IOptionContext ctx, DiagnosticReport report)
    {
        OptionQuote? put = DiagnosticOrders.PickRestingQuote(ctx.Chain, _p.MinTick);
        if (put is null)
        {
            // Without a quote neither probe can be built, so both checks are skipped rather than
            // failed.
            report.SkipRemaining(CheckIds, "no put to build a rejection probe from");
            _stage = Stage.Done;
            return PhaseState.Done;
        }

        Submit(ctx, _price,
            new SpreadBuilder().Buy(put.Contract, 1).ForDebit(0m).Day());

        // Same root and expiry as the chosen quote, so only the strike makes this contract
        // unlistable.
        var unlistable = new OptionContract(put.Contract.Root, put.Contract.Expiry,
            UnlistableStrike, Right.Put, 100m);

        Submit(ctx, _unknown,
            new SpreadBuilder().Buy(unlistable, 1).ForDebit(_p.MinTick).Day());

        // The clock starts after both submissions, so a slow submit does not eat into the wait.
        _deadline = ctx.Now + _timeout;
        _stage = Stage.Await;
        return PhaseState.Running;
    }

    private static void Submit(IOptionContext ctx, Probe probe, Order order)
    {
        // Set before submitting, so a status arriving while Submit runs already matches this probe
        // in OnStatus.
        probe.OrderId = order.Id;
        try
        {
            ctx.Submit(order);
            probe.Submitted = true;
        }
        catch (Exception ex)
        {
            // A throw at submission is recorded; for the unlistable strike it
            // counts as a detection.
            probe.Threw = ex.Message;
        }
    }

    private PhaseState StepAwait(IOptionContext ctx, DiagnosticReport report)
    {
        // Wait while either probe is undecided, but never past the deadline; a probe answered with
        // anything other than Rejected holds the phase until the timeout.
        if (!(Decided(_price) && Decided(_unknown)) && ctx.Now < _deadline) return PhaseState.Running;

        RecordPrice(report);
        RecordUnknown(report);
        CancelAnythingStillResting(ctx);

        _stage = Stage.Done;
        return PhaseState.Done;
    }

    /// <summary>
    /// A probe is decided once its submission threw or the broker reported it
    /// Rejected.
    /// </summary>
    private static bool Decided(Probe probe) =>
        probe.Threw is not null || probe.LastStatus == OrderStatus.Rejected;

    private void RecordPrice(DiagnosticReport report)
    {
        if (_price.Threw is { } threw)
        {
            // Unlike the unlistable strike, a throw fails here: this check needs the broker itself
            // to answer Rejected.
            report.Fail(_price.Id, $"the order never reached the broker: {threw}");
            return;
        }

        if (_price.LastStatus == OrderStatus.Rejected)
        {
            report.Pass(_price.Id, "a zero-price buy came back Rejected");
            return;
        }

        // StatusSeen separates a silent broker from a wrong answer.
        report.Fail(_price.Id, _price.StatusSeen
            ? $"a zero-price buy was answered {_price.LastStatus}, not Rejected"
            : $"a zero-price buy drew no status at all within {_timeout.TotalSeconds:0}s: " +
              "the broker is swallowing refusals silently");
    }

    private void RecordUnknown(DiagnosticReport report)
    {
        // Either outcome is a detection.
        if (_unknown.Threw is { } threw)
        {
            report.Pass(_unknown.Id, $"submit failed fast: {threw}");
            return;
        }

        if (_unknown.LastStatus == OrderStatus.Rejected)
        {
            report.Pass(_unknown.Id, "the broker rejected an unlistable strike");
            return;
        }

        report.Fail(_unknown.Id,
            $"an unlistable strike neither threw nor reported a rejection within {_timeout.TotalSeconds:0}s " +
            $"(last status {_unknown.LastStatus})");
    }

    /// <summary>
    /// Cancel any probe that is still resting on the order sheet, so that none
    /// is left to fill.
    /// </summary>
    private void CancelAnythingStillResting(IOptionContext ctx)
    {
        Probe[] probes = [_price, _unknown];
        foreach (Probe probe in probes)
        {
            // A probe whose submit threw never reached the broker and has nothing to cancel.
            if (!probe.Submitted) continue;

            // Only probes still listed as open are cancelled; a failed cancel is logged and the
            // other probe is still tried.
            OrderTicket? resting = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == probe.OrderId);
            if (resting is null) continue;

            try { ctx.Cancel(resting); }
            catch (Exception ex) { ctx.Log.Error($"Could not cancel the {probe.Id} probe: {ex.Message}"); }
        }
    }

    private enum Stage { Submit, Await, Done }

    private sealed class Probe
    {
        public required string Id { get; init; }
        public Guid OrderId { get; set; }
        public bool Submitted { get; set; }
        public bool StatusSeen { get; set; }
        public OrderStatus LastStatus { get; set; }
        public string? Threw { get; set; }
    }
}
