/*
 * Immutable record of one broker execution; commission may be null and both timestamps are kept as
 * strings.
 */
using System.Text.Json.Serialization;

namespace ElsaLor.Contracts;

public sealed record ExecutionEvent(
    string BrokerExecutionId,
    string BrokerOrderId,
    string OrderId,
    string Symbol,
    string Side,
    decimal Quantity,
    decimal Price,
    decimal? Commission,
    string BrokerTime,
    string RecordedAt
)
{
    /// <summary>
    /// Order -1 puts the constant "execution" tag ahead of the default-order (0) properties in
    /// JSON.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "execution";
}
