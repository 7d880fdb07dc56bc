using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaLor.Backtesting;

/// <summary>Counts the orders in one run that open the exact reverse of a position
/// the run held earlier the same day.</summary>
/// <remarks>
/// An order counts when every one of its legs reverses: a leg on a held contract
/// that leaves it held the other way, or a leg on a contract not held that opens
/// the opposite side of a position closed on the same day.
/// <para>The first such order is reported as it happens; <see cref="Note"/>
/// summarises them all at the end of the run.</para>
/// </remarks>
internal sealed class ReversedPositions
{
    /// <summary>
    /// Note names at most this many orders and counts the rest.
    /// </summary>
    private const int Examples = 3;

    /// <summary>The sign and the day of the last position of each contract
    /// that was closed.</summary>
    private readonly Dictionary<ElsaLor.Core.Instruments.IInstrument, (int Sign, DateOnly Day)>
        _closed = new();

    private readonly List<(ElsaLor.Core.Orders.Fill Fill, DateOnly Day)> _reversed = new();

    /// <summary>Checks one fill against what its legs' contracts were held at
    /// before it. Returns the run's first reversing order as text, at the instant
    /// it happens, and null otherwise.</summary>
    public string? Observe(ElsaLor.Core.Orders.Fill fill,
        Func<ElsaLor.Core.Instruments.IInstrument, int> heldBefore, DateOnly day)
    {
        // A fill with no legs never counts. Starting from true, a fill counts only when every one
        // of its legs reverses.
        var reversed = fill.Legs.Count > 0;
        foreach (var leg in fill.Legs)
        {
            var before = heldBefore(leg.Instrument);
            var after = before + leg.SignedQuantity;
            // The loop runs over every leg even after one fails, so each close is still recorded
            // in _closed.
            reversed &= Reverses(leg, before, after, day);
            // For example, held +2 and a leg of -2 records (+1, day). A later leg of -1 that day,
            // with nothing held, then reverses it.
            if (before != 0 && after == 0)
                _closed[leg.Instrument] = (Math.Sign(before), day);
        }

        if (!reversed) return null;

        _reversed.Add((fill, day));
        // Only the run's first reversing order is returned as text. The later ones wait for Note.
        return _reversed.Count == 1 ? First(fill, day) : null;
    }

    private static string Legs(ElsaLor.Core.Orders.Fill fill) =>
        string.Join(" and ", fill.Legs.Select(l => $"{l.SignedQuantity:+#;-#} {l.Instrument.Symbol}"));

    private static string First(ElsaLor.Core.Orders.Fill fill, DateOnly day) =>
        $"On {day:yyyy-MM-dd}, {Legs(fill)} was the first order in this run to open the exact reverse of " +
        "a position it held earlier that day. That is right if the strategy means to hold the other side. If it meant " +
        "to close, it sent one close too many and now holds the reverse, and every figure from here on carries it: " +
        "mark a record closed when its own close fills, in OnFill, and cancel a record's working exit before closing " +
        "it another way. The end of the run counts every such order.";

    /// <summary>One leg of an order reverses a position if the contract is held
    /// and the leg leaves it held the other way, or if the contract is not held
    /// and the leg opens the opposite side of a position closed the same day.</summary>
    private bool Reverses(ElsaLor.Core.Orders.LegFill leg, int before, int after, DateOnly day)
    {
        if (before == 0)
        {
            // A contract the run does not hold reverses only a close made on the same day.
            return _closed.TryGetValue(leg.Instrument, out var closed)
                && closed.Day == day
                && closed.Sign == -Math.Sign(leg.SignedQuantity);
        }

        // A close to zero does not count. For example, before +1 and a leg of -2 leaves -1, which
        // reverses, but a leg of -1 leaves 0, which does not.
        return Math.Sign(after) == -Math.Sign(before);
    }

    /// <summary>Summarises every reversing order of the run; null when there
    /// was none.</summary>
    public string? Note()
    {
        if (_reversed.Count == 0) return null;

        var orders = string.Join("; ", _reversed.Take(Examples)
            .Select(r => $"on {r.Day:yyyy-MM-dd}, {Legs(r.Fill)}"));
        // For example, 5 reversed orders list three and end with "; and 2 more".
        var more = _reversed.Count > Examples ? $"; and {_reversed.Count - Examples} more" : "";
        return $"{_reversed.Count} order(s) opened the exact reverse of a position the run held earlier " +
               $"the same day: {orders}{more}. That is right if the strategy means to hold the other " +
               "side. If it meant to close, it sent one close too many and held the reverse: a record whose " +
               "contract another record also holds still sees it held after its own close fills, so it closes " +
               "again, and an exit left working after a stop fills later. Mark a record closed when its own close " +
               "fills, in OnFill, not when ctx.Portfolio.NetQuantity reads zero, and cancel a record's working exit " +
               "before closing it another way.";
    }
}
