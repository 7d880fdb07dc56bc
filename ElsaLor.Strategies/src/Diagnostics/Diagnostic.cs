/*
 * Defines the result record for a single diagnostic check, a static catalogue of check ids grouped
 * by area with one combined list, and a value key that pairs an expiry date with a root.
 */
using System.Collections.Concurrent;
using ElsaLor.Core;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Pairs a check id with its outcome and free-text detail.
/// </summary>
public sealed record DiagnosticCheck(string Id, CheckOutcome Outcome, string Detail);

/// <summary>Every check id, grouped by area.</summary>
public static class DiagnosticChecks
{
    /// <summary>
    /// Each group's ids share a prefix that names their area.
    /// </summary>
    public static readonly IReadOnlyList<string> Data = ["data.chain", "data.spot", "data.expiries",
        "data.twoSided", "data.greeks", "data.monotonic", "data.latency", "data.subscribe",
        "data.unsubscribe", "data.spotMoves"];
    public static readonly IReadOnlyList<string> Resting = ["resting.submit", "resting.status",
        "resting.working", "resting.noFill", "resting.modify", "resting.cancel"];
    public static readonly IReadOnlyList<string> Combo = ["combo.submit", "combo.status",
        "combo.working", "combo.noFill", "combo.cancel"];
    public static readonly IReadOnlyList<string> Matrix = ["matrix.gtc", "matrix.stop",
        "matrix.stopLimit", "matrix.sellToOpen", "matrix.quantity", "matrix.ratio",
        "matrix.fourLeg", "matrix.tickRound", "matrix.concurrent", "matrix.cancel", "matrix.noFill"];
    public static readonly IReadOnlyList<string> Reject = ["reject.price", "reject.unknownContract"];
    public static readonly IReadOnlyList<string> Fill = ["fill.candidate", "fill.buy",
        "fill.position", "fill.commission", "fill.legs", "fill.sell", "fill.flat", "fill.pnl",
        "fill.combo", "fill.market", "fill.short", "fill.closeAll"];

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the groups or it would read
    /// null fields. It concatenates them in declared order (10+6+5+11+2+12 = 46 ids), and ToArray
    /// takes one snapshot rather than a lazy sequence.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        Data.Concat(Resting).Concat(Combo).Concat(Matrix).Concat(Reject).Concat(Fill).ToArray();
}

/// <summary>
/// As a record struct it compares by Expiry and Root values.
/// </summary>
public readonly record struct ChainFocus(DateOnly Expiry, Root Root);
