using ElsaLor.Backtesting.Plots;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Orders;
using ElsaLor.Live.Approval;
using ElsaLor.Live.Reconciliation;
using ElsaLor.Options;

namespace ElsaLor.Live;

/// <summary>
/// What the engine reports upward. The operator's console subscribes to these;
/// the engine never writes to the console itself (ADR-0003).
/// </summary>
public sealed record LiveEngineHooks
{
    /// <summary>
    /// Every hook is nullable and init-only, so a caller sets just the ones it uses. The set is
    /// fixed once built; use a with-expression to vary it.
    /// </summary>
    public IProgress<LiveProgress>? Progress { get; init; }
    public Action<Fill, int>? OnFill { get; init; }
    public Action<BrokerExecution>? OnBrokerExecution { get; init; }

    /// <summary>
    /// How long the flatten and the order cancellation may run before the engine
    /// stops waiting and completes anyway. Both await calls that can hang: the
    /// venue can be unreachable on the day the operator presses the button, and
    /// an unbounded wait there would leave the session neither ended nor stopped.
    /// Null waits forever — the test and replay default.
    /// </summary>
    public TimeSpan? ShutdownTimeout { get; init; }

    /// <summary>The incremental view — chart, P&amp;L, trades. Arrives every
    /// interval, so a caller that treats each arrival as a render must invoke
    /// it on the UI thread.</summary>
    public IProgress<LiveSnapshot>? Snapshots { get; init; }

    /// <summary>Finishes the open bar, flattens at market, cancels the working
    /// orders, and returns the assembled report once those settle — or once
    /// <see cref="ShutdownTimeout"/> passes and the finish is abandoned.</summary>
    public LiveStopRequest? StopRequest { get; init; }

    public LiveLimits? Limits { get; init; }

    public IMarginModel<OptionMarket>? Margin { get; init; }

    /// <summary>Called with each plot series and its panel.</summary>
    public Action<string, int, PlotSample>? OnPlot { get; init; }

    public Action<DateTimeOffset, decimal>? OnUnderlying { get; init; }

    /// <summary>The one-time baseline before the first decision. Without it
    /// reconciliation compares nothing and always passes, which is a weaker
    /// test than is supposed here.</summary>
    public AccountBaseline? Baseline { get; init; }

    public Action<LiveAlert>? OnAlert { get; init; }

    /// <summary>Off by default: when <see cref="ApprovalSink"/> is null every
    /// proposal is consented immediately, as it was before the approval work.
    /// The managed path turns it on and supplies a sink whose callback lands on
    /// the UI thread. Shares no state with <see cref="Limits"/> — that one
    /// rejects, losing the position; this one cancels, losing nothing, because
    /// nothing has been submitted (ADR-0024).</summary>
    public OrderApproval? Approval { get; init; }

    /// <summary>
    /// A null sink keeps approval off. Per Approval, every proposal is then consented immediately,
    /// even when Approval itself is set.
    /// </summary>
    public IApprovalSink? ApprovalSink { get; init; }
}
