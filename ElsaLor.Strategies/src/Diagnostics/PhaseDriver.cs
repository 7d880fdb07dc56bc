using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Runs phases one at a time, and closes any position still open at a phase boundary before
/// the next phase starts. A phase that aborts marks the checks of every later phase skipped.
/// </summary>
public sealed class PhaseDriver
{
    private readonly IReadOnlyList<IDiagnosticPhase> _phases;
    private readonly DiagnosticReport _report;
    private readonly TimeSpan _timeout;

    private int _index;
    private PositionCloser? _rescue;

    public PhaseDriver(IReadOnlyList<IDiagnosticPhase> phases, DiagnosticReport report, TimeSpan timeout)
    {
        _phases = phases;
        _report = report;
        _timeout = timeout;
    }

    /// <summary>True once every phase has finished or a phase has aborted the run.</summary>
    public bool Complete { get; private set; }

    public void Step(IOptionContext ctx)
    {
        if (Complete)
            return;

        // While a rescue is running no phase is stepped; the next phase starts only after the
        // closer reports Flat or Failed.
        if (_rescue is not null)
        {
            if (!StepRescue(ctx))
                return;
        }

        if (_index >= _phases.Count)
        {
            Complete = true;
            return;
        }

        var phase = _phases[_index];
        if (phase.Step(ctx, _report) == PhaseState.Running)
            return;

        // An abort ends the run at once; later phases never run and their checks are marked
        // skipped.
        if (phase.AbortReason is { } reason)
        {
            foreach (var later in _phases.Skip(_index + 1))
                _report.SkipRemaining(later.CheckIds, reason);
            Complete = true;
            return;
        }

        // Advanced before the position check so that, after the rescue, stepping goes on with the
        // next phase.
        _index++;

        // A phase that advanced while it still held a position would strand that position into
        // every later query. Close it before anything else reads the account.
        if (ctx.Portfolio.HasOpenPositions)
        {
            ctx.Log.Error("A position is open at a phase boundary; closing it before continuing.");
            _rescue = new PositionCloser(_timeout);
            // The first close step runs in the same call so limit orders go out without waiting a
            // step.
            StepRescue(ctx);
            return;
        }

        if (_index >= _phases.Count)
            Complete = true;
    }

    public void OnFill(Fill fill)
    {
        // Every phase receives every fill; each phase ignores ids it did not submit.
        foreach (var phase in _phases)
            phase.OnFill(fill);
    }

    public void OnStatus(OrderStatusUpdate update)
    {
        foreach (var phase in _phases)
            phase.OnStatus(update);
    }

    private bool StepRescue(IOptionContext ctx)
    {
        var result = _rescue!.Step(ctx);

        if (result == CloseState.Working)
            return false;

        // A failed close is logged but does not stop the run; the next phase starts anyway.
        if (result == CloseState.Failed)
            ctx.Log.Error($"Could not confirm flat; open exposure remains: {PositionCloser.Describe(ctx)}");
        else
            ctx.Log.Info("Position closed; the account is flat.");
        _rescue = null;
        return true;
    }
}
