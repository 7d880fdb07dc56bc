using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// reqHistoricalData parameters.
/// </summary>
/// <param name="Contract">The contract to fetch bars for.</param>
/// <param name="EndDateTime">yyyyMMdd[ HH:mm:ss] [tz]; empty = now.</param>
/// <param name="Duration">e.g. "1 W", "1 Y", "600 S".</param>
/// <param name="BarSize">e.g. "1 day", "5 mins", "1 hour".</param>
/// <param name="WhatToShow">TRADES | MIDPOINT | BID | ASK.</param>
/// <param name="UseRth">true = regular trading hours bars only.</param>
/// <param name="FormatDate">1 = string yyyyMMdd dates.</param>
public sealed record HistoricalDataRequest(
    WireContract Contract,
    string EndDateTime,
    string Duration,
    string BarSize,
    string WhatToShow,
    bool UseRth,
    int FormatDate);

/// <summary>One OHLC bar.</summary>
/// <param name="Date">Bar date — "yyyyMMdd" (daily) or a datetime string (intraday).</param>
public sealed record HistoricalBar(
    string Date, double Open, double High, double Low, double Close);

/// <summary>Historical-data failure reported by an IBKR error.</summary>
public sealed class IbkrHistoricalDataException : Exception
{
    public IbkrHistoricalDataException(int code, string gatewayMessage)
        : base($"IB error {code}: {gatewayMessage}")
    {
        Code = code;
        GatewayMessage = gatewayMessage;
    }

    /// <summary>The IBKR error code (e.g. 162 pacing violation).</summary>
    public int Code { get; }

    /// <summary>The raw TWS error message.</summary>
    public string GatewayMessage { get; }
}
