/*
 * Runs eight combo-order shapes through one batch: it submits all of them in a single step, waits
 * until each is acknowledged as working, cancels every one still in the book, waits for them to
 * leave, and then writes per-shape and batch checks to the report. Step is called repeatedly and
 * dispatches on the current stage. OnStatus and OnFill are fed from outside and update the
 * per-shape flags that the waiting stages poll. Each waiting stage gets its own deadline, so a
 * silent broker ends the phase instead of stalling it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// One combo order of each shape, all left working at once, then all cancelled.
///
/// Submitting the shapes together rather than one at a time also checks that the account
/// accepts several working orders at the same time. Nothing here is priced to cross, so no
/// shape is expected to fill.
/// </summary>
public sealed class OrderMatrixPhase : IDiagnosticPhase
{
    private enum Stage { Submit, AwaitWorking, Cancel, AwaitCancel, Done }

    private sealed class Shape
    {
        public required string Id { get; init; }
        public required Func<IOptionContext, BrokerDiagnosticsParams, ProbeOrder> Build { get; init; }

        public string Description { get; set; } = "";
        public Guid OrderId { get; set; }
        public bool Submitted { get; set; }
        /// <summary>
        /// Latched: once set it is never cleared, even after cancellation, so the batch checks
        /// count every shape that ever reached the book.
        /// </summary>
        public bool Working { get; set; }
        public bool Cancelled { get; set; }
        public bool Filled { get; set; }
        /// <summary>
        /// Separates a real status from LastStatus's default value, because Working is only set
        /// after a status has actually arrived.
        /// </summary>
        public bool StatusSeen { get; set; }
        public OrderStatus LastStatus { get; set; }
        public string? SkipReason { get; set; }
        public string? Error { get; set; }
    }

    private readonly BrokerDiagnosticsParams _p;
    private readonly TimeSpan _timeout;
    private readonly Shape[] _shapes;

    private Stage _stage = Stage.Submit;
    /// <summary>
    /// Shared by both waiting stages; each resets it to now plus the timeout when it begins.
    /// </summary>
    private DateTimeOffset _deadline;
    /// <summary>
    /// Highest number of shapes seen working and in the open-order book at the same poll, sampled
    /// only during AwaitWorking.
    /// </summary>
    private int _peakConcurrent;

    public OrderMatrixPhase(BrokerDiagnosticsParams p)
    {
        _p = p;
        _timeout = TimeSpan.FromSeconds(p.PhaseTimeoutSeconds);
        _shapes =
        [
            new Shape { Id = "matrix.gtc", Build = DiagnosticOrders.BuildGtc },
            new Shape { Id = "matrix.stop", Build = DiagnosticOrders.BuildStop },
            new Shape { Id = "matrix.stopLimit", Build = DiagnosticOrders.BuildStopLimit },
            new Shape { Id = "matrix.sellToOpen", Build = DiagnosticOrders.BuildSellToOpen },
            new Shape { Id = "matrix.quantity", Build = DiagnosticOrders.BuildQuantity },
            new Shape { Id = "matrix.ratio", Build = DiagnosticOrders.BuildRatio },
            new Shape { Id = "matrix.fourLeg", Build = DiagnosticOrders.BuildFourLeg },
            new Shape { Id = "matrix.tickRound", Build = DiagnosticOrders.BuildTickRound },
        ];
    }

    public IReadOnlyList<string> CheckIds => DiagnosticChecks.Matrix;

    public void OnStatus(OrderStatusUpdate update)
    {
        var shape = _shapes.FirstOrDefault(s => s.OrderId == update.OrderId);
        if (shape is null)
            return;
        shape.StatusSeen = true;
        shape.LastStatus = update.Status;
        if (update.Status == OrderStatus.Cancelled)
            shape.Cancelled = true;
    }

    public void OnFill(Fill fill)
    {
        var shape = _shapes.FirstOrDefault(s => s.OrderId == fill.OrderId);
        if (shape is not null)
            shape.Filled = true;
    }

    public PhaseState Step(IOptionContext ctx, DiagnosticReport report) => _stage switch
    {
        Stage.Submit => StepSubmit(ctx, report),
        Stage.AwaitWorking => StepAwaitWorking(ctx, report),
        Stage.Cancel => StepCancel(ctx),
        Stage.AwaitCancel => StepAwaitCancel(ctx, report),
        _ => PhaseState.Done,
    };

    private PhaseState StepSubmit(IOptionContext ctx, DiagnosticReport report)
    {
        foreach (var shape in _shapes)
        {
            var built = shape.Build(ctx, _p);
            if (built.Order is null)
            {
                shape.SkipReason = built.SkipReason ?? "no usable contract";
                continue;
            }

            shape.Description = built.Description;
            shape.OrderId = built.Order.Id;
            try
            {
                ctx.Submit(built.Order);
                shape.Submitted = true;
            }
            catch (Exception ex)
            {
                shape.Error = ex.Message;
            }
        }

        // With nothing at the broker there is nothing to wait for or cancel, so both report
        // sections are written and the phase ends in this same step.
        if (_shapes.All(s => !s.Submitted))
        {
            RecordShapes(report);
            RecordBatch(ctx, report);
            _stage = Stage.Done;
            return PhaseState.Done;
        }

        _deadline = ctx.Now + _timeout;
        _stage = Stage.AwaitWorking;
        return PhaseState.Running;
    }

    private PhaseState StepAwaitWorking(IOptionContext ctx, DiagnosticReport report)
    {
        foreach (var shape in _shapes.Where(s => s.Submitted && !s.Working))
        {
            // Both conditions are needed: a Submitted or PartiallyFilled status, and the ticket
            // still listed among open orders. An acknowledged order that has already left the book
            // does not count as working.
            if (shape.StatusSeen && IsWorking(shape.LastStatus) && IsOpen(ctx, shape))
                shape.Working = true;
        }

        _peakConcurrent = Math.Max(
            _peakConcurrent, _shapes.Count(s => s.Working && IsOpen(ctx, s)));

        // A shape whose last status is Filled no longer holds up the wait. For example, with eight
        // submitted, two working and one filled, five stay pending until they work or the deadline
        // passes.
        var pending = _shapes.Count(s =>
            s.Submitted && !s.Working && s.LastStatus != OrderStatus.Filled);
        if (pending > 0 && ctx.Now < _deadline)
            return PhaseState.Running;

        // Per-shape results are recorded before cancelling, and cancellation starts in this same
        // call rather than on the next Step.
        RecordShapes(report);
        return StepCancel(ctx);
    }

    private PhaseState StepCancel(IOptionContext ctx)
    {
        foreach (var shape in _shapes.Where(s => IsOpen(ctx, s)))
        {
            // First finds a ticket here because IsOpen just matched this id. A failed cancel is
            // only logged, and the shape then appears as left open in the cancel check.
            var ticket = ctx.OpenOrders.First(t => t.OrderId == shape.OrderId);
            try
            {
                ctx.Cancel(ticket);
            }
            catch (Exception ex)
            {
                ctx.Log.Error($"Cancel failed for {shape.Id}: {ex.Message}");
            }
        }

        _deadline = ctx.Now + _timeout;
        _stage = Stage.AwaitCancel;
        return PhaseState.Running;
    }

    private PhaseState StepAwaitCancel(IOptionContext ctx, DiagnosticReport report)
    {
        // Ends once no shape's order is in the book, or at the deadline with orders still open,
        // which the cancel check then reports.
        if (_shapes.Any(s => IsOpen(ctx, s)) && ctx.Now < _deadline)
            return PhaseState.Running;
        RecordBatch(ctx, report);
        _stage = Stage.Done;
        return PhaseState.Done;
    }

    private void RecordShapes(DiagnosticReport report)
    {
        foreach (var shape in _shapes)
        {
            // Precedence is skip, then submit error, then working, so only shapes that were
            // actually submitted are judged on reaching working.
            if (shape.SkipReason is not null)
            {
                report.Skip(shape.Id, shape.SkipReason);
                continue;
            }
            if (shape.Error is not null)
            {
                report.Fail(shape.Id, $"submit threw: {shape.Error}");
                continue;
            }

            if (shape.Working)
                report.Pass(shape.Id, shape.Description);
            else
                report.Fail(shape.Id,
                    $"{shape.Description}: submitted, never worked (last status {shape.LastStatus})");
        }
    }

    private void RecordBatch(IOptionContext ctx, DiagnosticReport report)
    {
        var working = _shapes.Count(s => s.Working);
        if (working < 2)
        {
            report.Skip("matrix.concurrent",
                $"only {working} shape(s) reached working: nothing to prove about concurrency");
        }
        else
        {
            // Passes only if some single poll saw every working order in the book together. For
            // example, three working shapes with at most two open at any one poll give a peak of
            // 2, and the check fails.
            report.Record("matrix.concurrent", _peakConcurrent >= working,
                $"{_peakConcurrent} orders working at once",
                $"only {_peakConcurrent} of {working} working orders were in the book together");
        }

        // A working shape counts as left open if no Cancelled status arrived or its ticket is
        // still listed, so it needs both confirmation and removal.
        var leftOpen = _shapes.Where(s => s.Working && (!s.Cancelled || IsOpen(ctx, s))).ToList();
        if (working == 0)
        {
            report.Skip("matrix.cancel", "no shape reached working, so none was cancelled");
        }
        else
        {
            report.Record("matrix.cancel", leftOpen.Count == 0,
                $"all {working} confirmed Cancelled and left the book",
                $"{leftOpen.Count}/{working} did not confirm: " +
                    string.Join(", ", leftOpen.Select(s => $"{s.Id} ({s.LastStatus})")));
        }

        var filled = _shapes.Where(s => s.Filled).ToList();
        // Reached from both the early exit in StepSubmit and the normal end, so the empty case is
        // checked again here.
        if (_shapes.All(s => !s.Submitted))
        {
            report.Skip("matrix.noFill", "nothing was submitted");
            return;
        }
        report.Record("matrix.noFill", filled.Count == 0,
            "no shape filled",
            string.Join(", ", filled.Select(s => s.Id)) + " filled (priced not to)");
    }

    /// <summary>
    /// The Guid.Empty guard keeps shapes that never got an order from matching anything in the
    /// book.
    /// </summary>
    private static bool IsOpen(IOptionContext ctx, Shape shape) =>
        shape.OrderId != Guid.Empty && ctx.OpenOrders.Any(t => t.OrderId == shape.OrderId);

    private static bool IsWorking(OrderStatus status) =>
        status is OrderStatus.Submitted or OrderStatus.PartiallyFilled;
}
