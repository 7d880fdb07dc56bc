using ElsaLor.Core.Instruments;

namespace ElsaLor.Backtesting.Results;

/// <summary>
/// One completed round-trip trade, reconstructed from the portfolio's fill log.
/// </summary>
/// <param name="Quantity">Largest absolute position attained (the entry size).</param>
/// <param name="GrossPnl">Realized P&L before commission, in valuation currency.</param>
/// <param name="Commission">Total commission for the round trip, in valuation currency.</param>
/// <param name="OpenTime">Fill time that opened the position.</param>
/// <param name="CloseTime">Fill time that returned the position to zero.</param>
public sealed record TradeRecord(
    IInstrument Instrument,
    DateTimeOffset OpenTime,
    DateTimeOffset CloseTime,
    int Quantity,
    decimal GrossPnl,
    decimal Commission)
{
    /// <summary>
    /// Net of commission. GrossPnl is already in money (points times multiplier), so a gross of 500
    /// with 12.5 commission nets 487.5.
    /// </summary>
    public decimal RealizedPnl => GrossPnl - Commission;
}
