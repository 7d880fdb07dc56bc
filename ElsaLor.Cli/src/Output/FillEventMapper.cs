using ElsaLor.Contracts;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Cli.Output;

/// <summary>
/// Maps engine fills to wire events. Each leg's trade sequence is looked up by the fill's index
/// and the leg's zero-based ordinal in <see cref="Fill.Legs"/>.
/// </summary>
public static class FillEventMapper
{
    /// <summary>
    /// Legs with no entry in legTradeSeq get a null trade sequence instead of failing. Seq is
    /// the fill's index, which the result's trade links name as their fill.
    /// </summary>
    public static IEnumerable<FillEvent> From(
        IReadOnlyList<Fill> fills,
        IReadOnlyDictionary<(int FillIndex, int LegOrdinal), int> legTradeSeq)
    {
        for (var fi = 0; fi < fills.Count; fi++)
        {
            var fill = fills[fi];
            var legs = new List<FillLegDto>(fill.Legs.Count);
            for (var li = 0; li < fill.Legs.Count; li++)
            {
                var leg = fill.Legs[li];
                // The key is (fill position in the list, leg position in Legs), so reordering
                // fills before this call would attach the wrong sequences.
                int? tradeSeq = legTradeSeq.TryGetValue((fi, li), out var seq) ? seq : null;
                legs.Add(new FillLegDto(CompactSymbol(leg.Instrument), leg.SignedQuantity,
                    leg.Price, leg.Instrument.Multiplier, tradeSeq));
            }

            yield return new FillEvent(fill.OrderId.ToString(), fill.Time.ToString("o"),
                fill.NetPrice, fill.Commission, legs, Seq: fi, Origin: fill.Origin.WireName());
        }
    }

    /// <summary>
    /// Options use the compact OCC form, and any other instrument keeps its plain symbol.
    /// </summary>
    private static string CompactSymbol(IInstrument instrument)
        => instrument is OptionContract contract
            ? OccSymbol.Compact(contract)
            : instrument.Symbol;
}
