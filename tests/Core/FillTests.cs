/*
 * Checks the unit count and per-unit net price of a one-by-two fill. Legs of +3 and −6 should
 * count 3 units, and the net of 3 × 2.00 − 6 × 1.50 = −3.00 should come to −1.00 per unit.
 */
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Tests.Core;

public class FillTests
{
    [Fact]
    public void A_one_by_two_spread_filled_three_times_is_three_units_at_the_per_unit_net()
    {
        IInstrument bought = new EquityInstrument("LONG"), sold = new EquityInstrument("SHORT");
        var fill = new Fill(Guid.NewGuid(), DateTimeOffset.UnixEpoch,
            [new LegFill(bought, 3, 2.00m), new LegFill(sold, -6, 1.50m)], NetPrice: 3 * 2.00m - 6 * 1.50m, Commission: 0m);

        Assert.Equal(3, fill.Units);
        Assert.Equal(-1.00m, fill.NetPricePerUnit);
    }
}
