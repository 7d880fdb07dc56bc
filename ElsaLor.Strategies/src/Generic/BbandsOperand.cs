using System;
using System.Collections.Generic;
using System.Linq;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// A Bollinger Bands value — one band of the envelope around a simple moving
/// average, plus % B (where the price sits inside the band, as a 0..1 fraction,
/// unsmoothed). <see cref="Output"/> picks the band.
/// </summary>
public sealed record BbandsOperand : Operand
{
    /// <summary>
    /// The output error message lists these names in this order.
    /// </summary>
    public static readonly IReadOnlyList<string> Outputs =
        new[] { "upper", "middle", "lower", "percentB" };

    public required int Period { get; init; }
    public required double Multiplier { get; init; }
    public required string Output { get; init; }

    public override void Validate(string path, List<string> errors)
    {
        if (Period < 1) errors.Add($"{path}.period: must be >= 1.");
        // NaN fails every comparison, so "<= 0" alone would let it through. Infinity is rejected
        // as well.
        if (Multiplier <= 0 || double.IsNaN(Multiplier) || double.IsInfinity(Multiplier))
            errors.Add($"{path}.multiplier: must be > 0.");
        // Matching ignores case, so "PercentB" or "UPPER" pass.
        if (!Outputs.Contains(Output, StringComparer.OrdinalIgnoreCase))
            errors.Add($"{path}.output: must be one of {string.Join(", ", Outputs)} (got '{Output}').");
    }
}
