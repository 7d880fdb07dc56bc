using ElsaLor.Core.Instruments;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// The outcome of one reconciliation pass. Settlement and assignment effects are
/// accounting changes the Live host applies to the ledger (the engine cannot tag a
/// change as external). <see cref="Unexplained"/> positions are deliberately NOT
/// touched — the record is the engine's, the divergence is for the operator.
/// <see cref="Deferred"/> lists the futures and swaps reconciliation cannot reconstruct
/// from a single broker query; the Live host measures and heals those continuously off
/// the broker's own daily marks.
/// </summary>
public sealed record ReconciliationResult(
    IReadOnlyList<SettledPosition> Settlements,
    IReadOnlyList<AssignedPosition> Assignments,
    IReadOnlyList<UnexplainedDivergence> Unexplained,
    IReadOnlyList<IInstrument> Deferred)
{
    /// <summary>True when reconciliation found nothing to correct or report.</summary>
    public bool IsClean => Settlements.Count == 0 && Assignments.Count == 0 && Unexplained.Count == 0;
}
