/*
 * Builds a warning after an assignment. Open expiring positions that have no resting order are
 * listed by signed quantity and symbol, and the caller gets either null or a note saying
 * OnAssignment must close them itself.
 */
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Core.Strategies;

public static class LiquidateNote
{
    // Null when every open expiring position has an order working on it; otherwise a note
    // naming the positions that are still held.
    public static string? For(
        AssignmentNotice notice,
        IEnumerable<IPosition> positions,
        IEnumerable<IInstrument> restingOrderInstruments)
    {
        // A set gives one lookup per position.
        HashSet<IInstrument> working = restingOrderInstruments.ToHashSet();
        // The format gives each quantity an explicit sign, so 3 becomes "+3" and -2 stays "-2".
        // Positions that have a working order are skipped.
        List<string> held = positions
            .Where(p => p.IsOpen && p.Instrument is IExpiringInstrument && !working.Contains(p.Instrument))
            .Select(p => $"{p.Quantity:+#;-#} {p.Instrument.Symbol}")
            .ToList();
        if (held.Count == 0)
        {
            return null;
        }

        return $"Liquidate closed only the assigned {notice.Option.Symbol}. Still held, with no order " +
               $"working on it: {string.Join(", ", held)}. That is right if the strategy means to keep " +
               "it. If its plan closes the rest after an assignment, OnAssignment has to close it " +
               "(ctx.Close or ctx.CloseAll) before it returns.";
    }
}
