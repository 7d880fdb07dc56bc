/*
 * Immutable record of an order fill and its legs, tagged "fill" when serialized to JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

/// <summary>
/// Seq defaults to 0 and Origin to null when callers omit them.
/// </summary>
public sealed record FillEvent(
    string OrderId,
    string Time,
    decimal NetPrice,
    decimal Commission,
    IReadOnlyList<FillLegDto> Legs,
    int Seq = 0,
    string? Origin = null
)
{
    [JsonPropertyOrder(-1)]
    public string Type => "fill";
}
