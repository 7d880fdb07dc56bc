using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElsaLor.Strategies.Generic;

/// <summary>
/// Band around spot, given as a percentage.
/// </summary>
public sealed record BandConfig
{
    /// <summary>
    /// A percentage, so 2 means two percent of spot, not 0.02.
    /// </summary>
    public required decimal AroundSpotPct { get; init; }
}
