using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// One side of a group: a normalized option right and the legs on it.
/// </summary>
public sealed record LegSide(string Right, IReadOnlyList<Leg> Legs);

/// <summary>
/// One leg: its intent, option right, quantity and strike-picking rule.
/// </summary>
public sealed record Leg
{
    /// <summary>The leg's intent (long/short).</summary>
    public required string Side { get; init; }

    /// <summary>The option's right.</summary>
    public required string Right { get; init; }

    /// <summary>Contract count.</summary>
    public int Quantity { get; init; } = 1;

    /// <summary>The leg's strike-picking rule.</summary>
    public required Select Select { get; init; }
}
