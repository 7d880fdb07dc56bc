using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Finds out, with facts instead of reasoning, which orders the broker will keep.
/// </summary>
/// <remarks>
/// Runs the data, resting, combo, order-matrix, rejection and fill phases in turn. When they
/// are complete, or the run ends, it logs one line per check, the tally and what it cannot check.
/// </remarks>
public sealed class BrokerDiagnostics : OptionStrategyBase
{
    /// <summary>Universe, bands and phase timing.</summary>
    private readonly BrokerDiagnosticsParams _p;
    /// <summary>Uppercased once.</summary>
    private readonly Root[] _roots;
    /// <summary>Steps the phases in order.</summary>
    private readonly PhaseDriver _driver;

    /// <summary>
    /// Logged after the tally so the report owns its own blind spots.
    /// </summary>
    internal const string NotCheckedHere =
        "Not checked here: whether the feed served is real-time or delayed, the connection's " +
        "health, and the daily-P&L subscription. None are on the strategy's surface. The run " +
        "refuses to start without an account summary and a captured opening baseline for its " +
        "own universe, so those are already proven; the feed type is on the run's health strip.";

    /// <summary>Runs with the default parameters.</summary>
    public BrokerDiagnostics() : this(new BrokerDiagnosticsParams())
    {
    }

    /// <summary>The diagnostic plan's checks as they are judged.</summary>
    private readonly DiagnosticReport _report = new();

    /// <param name="p">Universe, bands and phase timing.</param>
    public BrokerDiagnostics(BrokerDiagnosticsParams p)
    {
        _p = p;
        // A null list of roots leaves an empty universe rather than throwing; each root is
        // uppercased here once so later lookups never case-fold again.
        _roots = p.Roots?.Select(r => new Root(r.ToUpperInvariant())).ToArray() ?? Array.Empty<Root>();
        var timeout = TimeSpan.FromSeconds(p.PhaseTimeoutSeconds);
        // The phases run in this listed order, and the data phase comes first so its abort reason
        // can stop the order probes before any order is built.
        _driver = new PhaseDriver([
            new DataPhase(p),
            new LifecyclePhase("resting", withModify: true, timeout,
                ctx => DiagnosticOrders.BuildResting(ctx, p)),
            new LifecyclePhase("combo", withModify: false, timeout,
                ctx => DiagnosticOrders.BuildCombo(ctx, p)),
            new OrderMatrixPhase(p),
            new RejectionPhase(p),
            new FillPhase(p)],
            _report, timeout);
    }

    /// <inheritdoc />
    public override OptionSelector DefineUniverse() =>
        OptionSelector.All.Roots(_roots).DteBetween(_p.MinDte, _p.MaxDte);

    /// <inheritdoc />
    public override OptionSelector DefineBand(OptionSelector universe) =>
        universe.AroundSpot(_p.BandPct);

    /// <inheritdoc />
    /// <remarks>
    /// Once a second, so no phase waits long for the next step.
    /// </remarks>
    public override Cadence Cadence => Cadence.Every(TimeSpan.FromSeconds(1));

    /// <inheritdoc />
    public override void OnData(IOptionContext ctx)
    {
        // Emit has already run once the driver completes, so returning here keeps the report from
        // being logged twice on later slices.
        if (_driver.Complete)
        {
            return;
        }
        _driver.Step(ctx);
        if (_driver.Complete)
        {
            // Emitted on the slice that completes the driver; OnEnd emits again if the run ends
            // afterwards, with every check already judged.
            Emit(ctx);
        }
    }

    /// <inheritdoc />
    public override void OnFill(IOptionContext ctx, Fill fill)
    {
        // The driver sees the fill before it is logged, so a phase waiting on it can judge on the
        // next step.
        _driver.OnFill(fill);
        ctx.Log.Info($"Fill {fill.OrderId} net {fill.NetPrice:0.00} commission {fill.Commission:0.00} @ {ctx.Now:u}");
    }

    /// <inheritdoc />
    public override void OnOrderStatus(IOptionContext ctx, OrderStatusUpdate update)
    {
        _driver.OnStatus(update);
    }

    /// <inheritdoc />
    public override void OnEnd(IOptionContext ctx) => Emit(ctx);

    /// <summary>
    /// Skips every check that never ran, then logs the header, each check, the tally and the blind spots.
    /// </summary>
    /// <param name="ctx">Logs the verdict.</param>
    private void Emit(IOptionContext ctx)
    {
        // Closed over the run's own list rather than a literal, so adding a probe cannot
        // leave a check short of its label.
        _report.SkipRemaining(DiagnosticChecks.All, "run stopped before this check ran");
        // Checks that never ran were marked skipped just above, so every check in the plan gets a
        // line even on an early stop.
        ctx.Log.Info(DiagnosticReport.Header);
        foreach (DiagnosticCheck check in _report.Checks)
        {
            string line = DiagnosticReport.Line(check);
            if (check.Outcome == CheckOutcome.Fail)
            {
                // Only failures go to the error log; passes and skips share the info log.
                ctx.Log.Error(line);
            } else
            {
                ctx.Log.Info(line);
            }
        }
        ctx.Log.Info(_report.Tally);
        ctx.Log.Info(NotCheckedHere);
    }
}

/// <summary>Everything the probe varies: kept as fields, never baked into behaviour.</summary>
public sealed class BrokerDiagnosticsParams
{
    /// <summary>SPX and its weeklies, SPXW, by default.</summary>
    public string[] Roots { get; set; } = ["SPX", "SPXW"];

    /// <summary>
    /// The nearest days to expiry in the universe; 0 by default, so same-day expiries are included.
    /// </summary>
    public int MinDte { get; set; }

    /// <summary>The furthest days to expiry in the universe.</summary>
    public int MaxDte { get; set; } = 7;

    /// <summary>
    /// The band's width around spot, as a fraction of the underlying.
    /// </summary>
    public decimal BandPct { get; set; } = 0.03m;

    /// <summary>
    /// The smallest price increment, in dollars.
    /// </summary>
    public decimal MinTick { get; set; } = 0.05m;

    /// <summary>
    /// How long a phase may run before its verdict is taken from what it has.
    /// </summary>
    public int PhaseTimeoutSeconds { get; set; } = 30;
}
