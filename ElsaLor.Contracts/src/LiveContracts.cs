/*
 * Immutable records carrying live order, profit-and-loss, snapshot, approval-leg and max-loss
 * data, with a System.Text.Json attribute setting where the snapshot's fixed type tag appears when
 * serialized.
 */
namespace ElsaLor.Contracts;

using System.Text.Json.Serialization;

public sealed record LiveOrderDto(
    string OrderId,
    string Status,
    string Type,
    string TimeInForce,
    decimal NetLimit,
    decimal? StopTrigger,
    IReadOnlyList<OrderLegDto> Legs);

public sealed record LivePnlDto(
    decimal Realized,
    decimal? Unrealized,
    decimal? Equity,
    int FillCount,
    bool MarksComplete,
    decimal? MarginRequirement);

public sealed record SnapshotEvent(
    string At,
    LiveSetupDto? Setup,
    BrokerHealthDto Health,
    decimal? Spot,
    IReadOnlyList<LivePositionDto> Positions,
    IReadOnlyList<LiveOrderDto> Orders,
    LivePnlDto? Pnl)
{
    /// <summary>
    /// Properties without an explicit order default to zero, so -1 makes System.Text.Json write
    /// this constant tag ahead of every positional property of the snapshot.
    /// </summary>
    [JsonPropertyOrder(-1)]
    public string Type => "snapshot";
}

public sealed record ApprovalLegDto(
    string Symbol,
    string Side,
    int Quantity,
    decimal Multiplier,
    string? Expiry,
    decimal? Strike,
    string? Right);

public sealed record MaxLossDto(
    string Kind,
    decimal? Dollars,
    string Basis);
