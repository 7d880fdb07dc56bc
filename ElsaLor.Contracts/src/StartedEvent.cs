/*
 * Immutable record for the start of a run, serialized to JSON with a constant "started" type tag.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

/// <summary>run:start</summary>
public sealed record StartedEvent(
    string Mode,
    string Strategy,
    JsonElement EffectiveSettings,
    PeriodDto Period,
    int TradingDaysTotal,
    string MarketTimeZone)
{
    /// <summary>
    /// Order -1 puts Type before the other properties, whose order defaults to 0, so the tag is
    /// written first.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "started";
}
