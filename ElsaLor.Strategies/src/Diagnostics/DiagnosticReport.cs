using System.Collections.Generic;
using System.Linq;

namespace ElsaLor.Strategies.Diagnostics
{
    /// <summary>Collects a run's findings as check entries.</summary>
    public sealed class DiagnosticReport
    {
        /// <summary>
        /// Entries keep the order they were recorded in, so the printed report follows the run's
        /// order.
        /// </summary>
        private readonly List<DiagnosticCheck> _checks = new();

        public IReadOnlyList<DiagnosticCheck> Checks => _checks;
        public void Pass(string id, string detail) => Add(id, CheckOutcome.Pass, detail);
        public void Fail(string id, string detail) => Add(id, CheckOutcome.Fail, detail);
        public void Skip(string id, string detail) => Add(id, CheckOutcome.Skip, detail);

        public void Record(string id, bool condition, string passDetail, string failDetail)
        {
            if (condition) Pass(id, passDetail);
            else Fail(id, failDetail);
        }

        /// <summary>Ids are unique: a check recorded twice keeps its first outcome.</summary>
        private void Add(string id, CheckOutcome outcome, string detail)
        {
            // A later outcome for the same id is dropped, so a pass or fail recorded before a
            // sweep of skips always survives it.
            if (Has(id)) return;
            _checks.Add(new DiagnosticCheck(id, outcome, detail));
        }

        /// <summary>True when a check with this id has been recorded.</summary>
        public bool Has(string id)
        {
            return _checks.Any(c => c.Id == id);
        }

        /// <summary>Gives every named check that has not been recorded a skip, so none is left silent.</summary>
        public void SkipRemaining(IEnumerable<string> ids, string reason)
        {
            // Add ignores ids already recorded, so only checks with no outcome yet receive the
            // skip.
            foreach (var id in ids) Skip(id, reason);
        }

        public int Count(CheckOutcome outcome)
        {
            return _checks.Count(c => c.Outcome == outcome);
        }

        public static string Header => "=== BROKER DIAGNOSTICS ===";
        public string Tally => $"--- {Count(CheckOutcome.Pass)} passed, {Count(CheckOutcome.Fail)} failed, {Count(CheckOutcome.Skip)} skipped ---";

        /// <summary>
        /// Outcome and id are padded to fixed widths (4 and 16) so the details line up in a column.
        /// </summary>
        public static string Line(DiagnosticCheck check) =>
            $"{check.Outcome.ToString().ToUpperInvariant(),-4}  {check.Id,-16}  {check.Detail}";
    }
}
