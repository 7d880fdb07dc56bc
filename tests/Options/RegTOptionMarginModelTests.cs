/*
 * Checks Reg T margin on a mixed position: the short put vertical forms one group charged its
 * width, and the separate naked call gets the uncovered-call requirement, with both groups summed
 * into the total.
 */
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Options;
using ElsaLor.Options.Margin;

namespace ElsaLor.Tests.Options;

public class RegTOptionMarginModelTests
{
    [Fact]
    public void A_short_vertical_is_charged_its_width_and_a_naked_call_its_uncovered_requirement()
    {
        var expiry = new DateOnly(2024, 6, 21);
        var shortPut = new OptionContract(Root.SPXW, expiry, 5000m, Right.Put);
        var longPut = new OptionContract(Root.SPXW, expiry, 4990m, Right.Put);
        var nakedCall = new OptionContract(Root.SPXW, expiry.AddDays(7), 5200m, Right.Call);
        // The mids are 2.10, 1.60 and 1.00; the call's 1.00 is the premium term in the naked-call
        // figure.
        var quotes = new[] { (shortPut, 2.00m, 2.20m), (longPut, 1.50m, 1.70m), (nakedCall, 0.90m, 1.10m) }
            .Select(q => new OptionQuote(q.Item1, new Quote(q.Item2, q.Item3, 1, 1, null), new Greeks(0.1, null, 0, 0, 0, 0.2)));
        var market = new OptionMarket(new OptionChain(5100m, quotes), OptionUnderlying.Spx.Instrument);

        var margin = new RegTOptionMarginModel(OptionUnderlying.Spx).Assess(
            new Dictionary<IInstrument, int> { [shortPut] = -1, [longPut] = 1, [nakedCall] = -1 }, market);

        // Vertical: its 10-point width x 100. Naked call: (1.00 + 15% x 5100 - 100 out of the money) x 100.
        Assert.True(margin.Complete);
        Assert.Equal([1_000m, 66_600m], margin.Groups.Select(g => g.Requirement));
        // 1,000 + 66,600 = 67,600.
        Assert.Equal(67_600m, margin.Total);
    }
}
