using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Backtesting.Results;

/// <summary>
/// Reconstructs round-trip trades and their attributed P&L from the ledger's fill log.
///
/// A round trip is one unbroken episode in which an instrument's position is held open: it
/// begins when the first fill opens the position and ends when that position returns to
/// exactly zero. Partial fills — the case that makes this necessary — accumulate into the
/// open trade until it closes.
/// </summary>
public static class TradeExtractor
{
    public static TradeExtraction Extract(IReadOnlyList<Fill> fills)
    {
        var open = new Dictionary<IInstrument, OpenTrade>();
        var trades = new List<TradeRecord>();
        var openedBy = new List<int>();
        var legTradeSeq = new Dictionary<(int Fill, int Leg), int>();

        for (var fillIndex = 0; fillIndex < fills.Count; fillIndex++)
        {
            var fill = fills[fillIndex];

            // A contract-swap fill is one roll, not a close and a reopen: treating it as two
            // separate trades would split one continuous exposure into a phantom round trip.
            // The open episode survives the swap: re-key it to the new contract and keep going.
            if (fill.Adjustment is { } swap && open.Remove(swap.From, out var carried))
            {
                open[swap.To] = carried.Restruck(swap.To, fillIndex, fill);
                continue;
            }

            var allocated = AllocateCommission(fill);
            for (var legIndex = 0; legIndex < fill.Legs.Count; legIndex++)
            {
                var leg = fill.Legs[legIndex];
                var openTrade = OpenOrStart(open, leg.Instrument, fill, fillIndex);

                // ApplyFill reports realized points; they only become money once the trade
                // closes and the instrument's multiplier is applied.
                var realizedPoints = openTrade.Position.ApplyFill(leg.SignedQuantity, leg.Price);
                openTrade.RealizedPoints += realizedPoints;
                openTrade.Commission += allocated[legIndex];
                // Measured after the fill is applied. Buy 3, buy 2, sell 5 gives a peak of 5.
                openTrade.PeakQuantity = Math.Max(openTrade.PeakQuantity, Math.Abs(openTrade.Position.Quantity));
                openTrade.Legs.Add((fillIndex, legIndex));

                if (!openTrade.Position.IsOpen)
                {
                    var tradeIndex = trades.Count;
                    trades.Add(new TradeRecord(
                        leg.Instrument,
                        openTrade.OpenTime,
                        fill.Time,
                        openTrade.PeakQuantity,
                        openTrade.RealizedPoints * leg.Instrument.Multiplier,
                        openTrade.Commission));
                    // Appended in step with trades, so openedBy[i] is the opening fill of
                    // trades[i].
                    openedBy.Add(openTrade.OpenedByFillIndex);
                    foreach (var member in openTrade.Legs)
                        legTradeSeq[member] = tradeIndex;
                    // Dropping the closed episode lets the next leg on this instrument start a new
                    // trade.
                    open.Remove(leg.Instrument);
                }
            }
        }

        return new TradeExtraction(
            trades,
            GroupIntoPositions(trades, openedBy, open.Values),
            legTradeSeq);
    }

    private static OpenTrade OpenOrStart(Dictionary<IInstrument, OpenTrade> open, IInstrument instrument, Fill fill, int fillIndex)
    {
        if (!open.TryGetValue(instrument, out var openTrade))
        {
            openTrade = new OpenTrade(new Position(instrument), fill.Time, fillIndex);
            open[instrument] = openTrade;
        }
        return openTrade;
    }

    /// <summary>
    /// Groups completed trades into positions by the fill that opened them, leaving out every
    /// group whose opening fill also opened a trade that is still open.
    /// </summary>
    private static List<PositionRecord> GroupIntoPositions(
        List<TradeRecord> trades, List<int> openedBy, IEnumerable<OpenTrade> stillOpen)
    {
        // These are the fills that opened a still-open trade. Their whole group is omitted so a
        // position never reports partial results.
        var incomplete = stillOpen.Select(o => o.OpenedByFillIndex).ToHashSet();
        return trades
            .Select((trade, i) => (trade, i: openedBy[i]))
            .Where(x => !incomplete.Contains(x.i))
            .GroupBy(x => x.i)
            .OrderBy(g => g.Key)
            .Select(g =>
            {
                var legs = g.Select(x => x.trade).ToList();
                return new PositionRecord(
                    legs,
                    legs.Min(l => l.OpenTime),
                    legs.Max(l => l.CloseTime),
                    legs.Sum(l => l.GrossPnl),
                    legs.Sum(l => l.Commission));
            })
            .ToList();
    }

    /// <summary>
    /// Splits a fill's commission across its legs in proportion to traded size, assigning the
    /// rounding remainder to the last leg so the parts sum to exactly the fill's commission.
    /// </summary>
    private static decimal[] AllocateCommission(Fill fill)
    {
        var allocated = new decimal[fill.Legs.Count];
        if (allocated.Length == 0)
            return allocated;

        // Summed as decimal so the later division is not integer division.
        var totalQuantity = fill.Legs.Sum(l => (decimal)Math.Abs(l.SignedQuantity));
        var distributed = 0m;
        for (var i = 0; i < allocated.Length - 1; i++)
        {
            // With zero total size, the split is equal. For example, commission 10 over three legs
            // gives 3.3333333333333333333333333333 to each of the first two.
            allocated[i] = totalQuantity == 0m
                ? fill.Commission / allocated.Length
                : fill.Commission * Math.Abs(fill.Legs[i].SignedQuantity) / totalQuantity;
            distributed += allocated[i];
        }
        // The last leg takes the remainder so the parts sum exactly to the fill's commission. In
        // the example above that is 3.3333333333333333333333333334. A single-leg fill gets all of
        // it.
        allocated[^1] = fill.Commission - distributed;
        return allocated;
    }

    private sealed class OpenTrade(Position position, DateTimeOffset openTime, int openedByFillIndex)
    {
        public Position Position { get; } = position;
        public DateTimeOffset OpenTime { get; } = openTime;
        public int OpenedByFillIndex { get; } = openedByFillIndex;
        public decimal RealizedPoints { get; set; }
        public decimal Commission { get; set; }
        public int PeakQuantity { get; set; }
        public List<(int Fill, int Leg)> Legs { get; } = [];

        /// <summary>
        /// Continues this episode on another instrument after a contract swap
        /// (<see cref="ContractAdjustment"/>): the open quantity carries over at its own
        /// average price, and the swap fill's legs join the member list so they are attributed
        /// to the same trade.
        /// </summary>
        public OpenTrade Restruck(IInstrument to, int fillIndex, Fill adjustment)
        {
            // Keeping OpenTime and OpenedByFillIndex keeps the rolled trade grouped with the fill
            // that first opened it.
            var carried = new OpenTrade(new Position(to), OpenTime, OpenedByFillIndex)
            {
                RealizedPoints = RealizedPoints,
                Commission = Commission,
                PeakQuantity = PeakQuantity,
            };
            // The fresh position on the new contract starts from the old signed quantity at the
            // old average price.
            carried.Position.ApplyFill(Position.Quantity, Position.AveragePrice);
            carried.Legs.AddRange(Legs);
            // Every leg of the swap fill becomes a member by index, whatever instrument it names.
            for (var leg = 0; leg < adjustment.Legs.Count; leg++)
                carried.Legs.Add((fillIndex, leg));
            return carried;
        }
    }
}
