/*
 * Immutable record of price samples for one symbol from a named source, tagged "underlying" when
 * serialized.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record UnderlyingEvent(
    string Symbol,
    string Source,
    IReadOnlyList<UnderlyingSampleDto> Samples
)
{
    /// <summary>
    /// Source value for samples from the live source.
    /// </summary>
    public const string LiveSource = "live";

    [JsonPropertyOrder(-1)]
    public string Type => "underlying";
}
