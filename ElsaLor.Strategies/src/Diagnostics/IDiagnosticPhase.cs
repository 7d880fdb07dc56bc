using System.Collections.Generic;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics
{
    /// <summary>
    /// One phase of the diagnostics run.
    /// </summary>
    public interface IDiagnosticPhase
    {
        /// <summary>
        /// The checks this phase is responsible for, so a phase that ends early can still give each
        /// of its checks a skip: a check with no outcome says nothing.
        /// </summary>
        IReadOnlyList<string> CheckIds { get; }

        /// <summary>Runs one step. <see cref="PhaseState.Done"/> hands control to the next phase.</summary>
        PhaseState Step(IOptionContext ctx, DiagnosticReport report);

        /// <summary>Set when a phase needs the whole run to stop.</summary>
        string? AbortReason => null;

        /// <summary>Events the phase wants to observe, forwarded as the engine routes them.</summary>
        void OnFill(Fill fill)
        { }

        /// <summary>See <see cref="OnFill"/>.</summary>
        void OnStatus(OrderStatusUpdate update)
        { }
    }
}
