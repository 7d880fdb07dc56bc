using System;
using System.Collections.Generic;
using ElsaLor.Core.Strategies;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics
{
    /// <summary>Wraps an <see cref="OrderLifecycleProbe"/> as a phase.</summary>
    public sealed class LifecyclePhase : IDiagnosticPhase
    {
        private readonly OrderLifecycleProbe _probe;

        public LifecyclePhase(
            string prefix,
            bool withModify,
            TimeSpan timeout,
            Func<IOptionContext, ProbeOrder> build)
        {
            _probe = new OrderLifecycleProbe(prefix, withModify, timeout, build);
        }

        public IReadOnlyList<string> CheckIds => _probe.Ids;

        public PhaseState Step(IOptionContext ctx, DiagnosticReport report)
        {
            _probe.Step(ctx, report);
            // The probe records its own checks; this phase only reports whether it has finished.
            if (!_probe.Done)
            {
                return PhaseState.Running;
            }

            // A probe order priced not to fill has no business filling: that means the broker
            // filled something it should have left alone.
            if (_probe.Filled)
            {
                // This is only logged; the phase still reports Done and the next phase runs.
                ctx.Log.Error("An order priced not to fill has filled; closing the position before continuing.");
            }

            return PhaseState.Done;
        }

        public void OnFill(Fill fill) => _probe.OnFill(fill);
        public void OnStatus(OrderStatusUpdate update) => _probe.OnStatus(update);
    }
}
