namespace ElsaLor.Backtesting.Results;

/// <summary>
/// One completed position: the round-trip trades that were opened by the same fill, grouped
/// together. Always contains at least one leg.
/// </summary>
/// <param name="OpenTime">Earliest <see cref="TradeRecord.OpenTime"/> across the legs.</param>
/// <param name="CloseTime">Latest <see cref="TradeRecord.CloseTime"/> across the legs.</param>
public sealed record PositionRecord(
    IReadOnlyList<TradeRecord> Legs,
    DateTimeOffset OpenTime,
    DateTimeOffset CloseTime,
    decimal GrossPnl,
    decimal Commission)
{
    /// <summary>
    /// Net of commission. Both totals are sums over the legs, so this equals the sum of the legs'
    /// own RealizedPnl.
    /// </summary>
    public decimal RealizedPnl => GrossPnl - Commission;
}
