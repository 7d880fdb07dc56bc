/*
 * Immutable record pairing a request id with start and end values, both kept as unparsed strings.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record HistoricalDataEndMessage(
    int ReqId,
    string Start,
    string End);
