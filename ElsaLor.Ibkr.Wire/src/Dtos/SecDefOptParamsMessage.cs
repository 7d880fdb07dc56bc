using System.Collections.Generic;

namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>
/// One option-chain definition returned by reqSecDefOptParams, one record
/// per exchange.
/// </summary>
public sealed record SecDefOptParamsMessage(
    int ReqId,
    string Exchange,
    int UnderlyingConId,
    string TradingClass,
    string Multiplier,
    IReadOnlyList<string> Expirations,
    IReadOnlyList<double> Strikes);
