/*
 * Immutable records for errors with request ids and codes, option parameter sets, contract
 * definitions and price bands.
 */
using System.Collections.Generic;

namespace ElsaLor.Live.InteractiveBrokers.Client;

public sealed record TwsError(int ReqId, int Code, string Message, string AdvancedOrderRejectJson = "");

/// <summary>
/// Multiplier, expirations and strikes are kept as strings rather than numbers.
/// </summary>
public sealed record OptionParamSet(string Exchange, int UnderlyingConId, string TradingClass, string Multiplier,
        IReadOnlyList<string> Expirations, IReadOnlyList<string> Strikes);

public sealed record ContractDefinition(int ConId, string TradingClass, string LastTradeDate, double Strike, string Right);

public sealed record PriceBand(decimal LowEdge, decimal Increment);
