/*
 * Immutable record of one named plot series with its ordinal and samples, tagged "plot" in JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record PlotEvent(
    string Series,
    int Ordinal,
    IReadOnlyList<PlotPointDto> Samples
)
{
    [JsonPropertyOrder(-1)]
    public string Type => "plot";
}
