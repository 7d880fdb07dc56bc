namespace ElsaLor.Backtesting.Results;

/// <summary>
/// What <see cref="TradeExtractor.Extract"/> learns from one run: the trades (as bare
/// <paramref name="Trades"/> and grouped into <paramref name="Positions"/>) and the map from
/// each fill leg to the trade it belongs to.
/// </summary>
/// <param name="LegTradeSeq">(fill index, leg index) → index into <paramref name="Trades"/>.
/// A (fill, leg) absent from the map belongs to a trade that was still open at the end of
/// the run.</param>
public sealed record TradeExtraction(
    IReadOnlyList<TradeRecord> Trades,
    IReadOnlyList<PositionRecord> Positions,
    IReadOnlyDictionary<(int Fill, int Leg), int> LegTradeSeq);
