/*
 * Describes one MACD operand and checks its settings, adding each problem to the shared error list
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// A MACD value — the fast-EMA minus slow-EMA spread (<c>line</c>), its EMA
/// (<c>signal</c>), or their difference (<c>histogram</c>).
/// </summary>
public sealed record MacdOperand : Operand
{
    public static readonly IReadOnlyList<string> Outputs =
        new[] { "line", "signal", "histogram" };

    public required int FastPeriod { get; init; }
    public required int SlowPeriod { get; init; }
    public required int SignalPeriod { get; init; }
    public required string Output { get; init; }

    public override void Validate(string path, List<string> errors)
    {
        if (FastPeriod < 1) errors.Add($"{path}.fastPeriod: must be >= 1.");
        if (SlowPeriod < 1) errors.Add($"{path}.slowPeriod: must be >= 1.");
        if (SignalPeriod < 1) errors.Add($"{path}.signalPeriod: must be >= 1.");
        // Ordering is checked only when both periods passed their own checks, so a bad period
        // gives one error rather than a second, misleading one. Fast 12 with slow 26 passes, while
        // equal periods fail.
        if (FastPeriod >= 1 && SlowPeriod >= 1 && FastPeriod >= SlowPeriod)
            errors.Add($"{path}.fastPeriod: must be less than 'slowPeriod'.");
        // Matching ignores case, so 'Histogram' passes.
        if (!Outputs.Contains(Output, StringComparer.OrdinalIgnoreCase))
            errors.Add($"{path}.output: must be one of {string.Join(", ", Outputs)} (got '{Output}').");
    }
}
