namespace ElsaLor.Data.Common.Rows;

/// <summary>
/// One stored tick, in the column order of the ticks table. An index row carries only
/// <see cref="LastPrice"/>, the spot; an option row carries its quote and greeks.
/// </summary>
public readonly record struct TickRow(DateTimeOffset Timestamp, int SymbolId, double? LastPrice,
    double? BidPrice, int? BidSize, double? AskPrice, int? AskSize,
    double? Delta, double? Gamma, double? Vega, double? Theta, double? Rho, double? Iv);
