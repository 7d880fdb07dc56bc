/*
 * Immutable bar record with the date left as a string, prices as double, and volume and Wap as
 * decimal.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

public sealed record WireBar(
    string Date,
    double Open,
    double High,
    double Low,
    double Close,
    decimal Volume,
    decimal Wap,
    int BarCount);
