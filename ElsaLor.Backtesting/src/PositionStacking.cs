using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaLor.Backtesting;

/// <summary>Reports a contract a run arrived at above every order that built it,
/// and names the strategy's reading of that as it happens.</summary>
/// <remarks>
/// Adding to a position already held is legitimate, so what this reports is a
/// reading, not a finding: only the strategy can tell whether it meant to hold
/// more than one order's worth of a contract.
/// <para>Each contract is reported once per run; the first is reported as it
/// happens and <see cref="Note"/> summarises them all at the end of the run.</para>
/// </remarks>
internal sealed class PositionStacking
{
    /// <summary>
    /// Note names at most this many contracts and counts the rest.
    /// </summary>
    private const int Examples = 3;

    /// <summary>The largest quantity of each contract any single order traded.</summary>
    private readonly Dictionary<ElsaLor.Core.Instruments.IInstrument, int> _largestOrder = new();
    private readonly List<(ElsaLor.Core.Instruments.IInstrument Instrument, int Size, int Largest, DateOnly Day)>
        _stacked = new();
    /// <summary>
    /// Holds contracts already reported, so each is reported only once per run.
    /// </summary>
    private readonly HashSet<ElsaLor.Core.Instruments.IInstrument> _seen = new();

    /// <summary>Checks one fill against what its legs' contracts were already held
    /// at. Returns the run's first stacked arrival as text, at the instant
    /// it happens, or null when none yet has.</summary>
    public string? Observe(ElsaLor.Core.Orders.Fill fill,
        Func<ElsaLor.Core.Instruments.IInstrument, int> heldBefore, DateOnly day)
    {
        // This is taken before the legs are checked, so only the fill that adds the run's first
        // stacked contract returns text.
        var first = _stacked.Count == 0;
        foreach (var leg in fill.Legs)
        {
            // The bar is the largest size the contract was ever traded at,
            // this leg included.
            var largest = Math.Max(Math.Abs(leg.SignedQuantity), _largestOrder.GetValueOrDefault(leg.Instrument));
            // The bar is raised before the comparison, so a single order never exceeds itself. For
            // example, 5 bought from flat gives size 5 against largest 5, which is not stacked.
            _largestOrder[leg.Instrument] = largest;

            // What the contract was held at before the fill, plus this leg.
            var size = heldBefore(leg.Instrument) + leg.SignedQuantity;
            // For example, held +2 from orders of 2 and a leg of +2 gives 4 > 2, which is stacked.
            // _seen.Add runs only when the size exceeds the bar, so a contract is kept at its
            // first stacked arrival.
            if (Math.Abs(size) > largest && _seen.Add(leg.Instrument))
                _stacked.Add((leg.Instrument, size, largest, day));
        }

        // If one fill stacks several contracts, only the first is named here. Note lists the rest.
        return first && _stacked.Count > 0 ? First(_stacked[0]) : null;
    }

    private static string First((ElsaLor.Core.Instruments.IInstrument Instrument, int Size, int Largest, DateOnly Day) s) =>
        $"{s.Instrument.Symbol} reached {s.Size:+#;-#} on {s.Day:yyyy-MM-dd} from orders of {s.Largest}: " +
        "the first contract this run held at more than any one order traded of it. That is right if the " +
        "strategy means to add to a position it already holds, or opens each lot as its own position " +
        "(ctx.Open). If it holds one at a time, it lost track of a leg it still held and entered again, and " +
        "every figure from here on carries the doubled position: find a fill's leg by its contract with " +
        "fill.Leg(contract), never by its sign. The end of the run counts every contract this happens to.";

    public string? Note()
    {
        if (_stacked.Count == 0) return null;
        var names = string.Join("; ", _stacked.Take(Examples)
            .Select(s => $"{s.Instrument.Symbol} reached {s.Size:+#;-#} on {s.Day:yyyy-MM-dd} from orders of {s.Largest}"));
        // For example, 4 stacked contracts list three and end with "; and 1 more".
        var more = _stacked.Count > Examples ? $"; and {_stacked.Count - Examples} more" : "";
        return $"{_stacked.Count} contract(s) were held at more than any one order traded of them: {names}{more}. " +
               "That is right if the strategy means to add to a position it already " +
               "holds. That is expected when each lot is its own position (ctx.Open): two positions on the same " +
               "strikes each hold their own. If it holds one at a time, it lost track of a leg it still held and " +
               "entered again. Find a fill's leg by its contract with fill.Leg(contract), never by its sign (a " +
               "roll that buys back a short and buys a new long has two bought legs), and, for a strategy that keeps " +
               "its own records, check ctx.Portfolio.NetQuantity before an entry.";
    }
}
