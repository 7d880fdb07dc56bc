using ElsaLor.Core.Execution;
using ElsaLor.Core.Orders;

namespace ElsaLor.Backtesting.Fills;

/// <summary>
/// Prices a resting limit at its limit price, starting from a crossing fill. It does not depend on
/// the quote itself.
/// </summary>
internal static class RestingLimitFill
{
    // The precision of the per-unit move.
    const int Decimals = 6;

    // A limit above the fill's net moves the legs toward it — buys up, sells down — split across
    // the legs by quantity, so the net lands on the limit as closely as the precision allows. A limit
    // at or below the net returns the fill unchanged.
    public static FillQuote? AtLimit(FillQuote fill, decimal netLimit)
    {
        // Net 1.00 with a 1.10 limit leaves 0.10 to spread over the legs.
        var improvement = netLimit - fill.NetPrice;
        if (improvement <= 0)
            return fill;

        var legs = fill.Legs;
        var prices = legs.Select(l => l.Price).ToArray();

        // The per-unit move is rounded toward zero, so the net never passes the limit; each pass
        // allocates what the previous one left over, until nothing can move or the rest is finer
        // than the precision.
        for (var pass = 0; pass <= legs.Count && improvement > 0; pass++)
        {
            // Total quantity of the legs that can still move.
            var movableQty = 0;
            for (var i = 0; i < legs.Count; i++)
                if (CanMove(legs[i], prices[i]))
                    movableQty += Math.Abs(legs[i].SignedQuantity);

            if (movableQty == 0)
                break;                          // nothing can move: the move stays unallocated

            // 0.10 over 3 units gives 0.033333 each, 0.099999 in all; the 0.000001 left rounds to
            // zero per unit on the next pass, which then stops.
            var perUnit = Math.Round(improvement / movableQty, Decimals, MidpointRounding.ToZero);
            if (perUnit == 0)
                break;                          // this precision cannot be allocated across these legs

            // Move every movable leg by the per-unit amount; a sell leg stops at zero.
            for (var i = 0; i < legs.Count; i++)
            {
                if (!CanMove(legs[i], prices[i])) continue;
                var qty = Math.Abs(legs[i].SignedQuantity);

                // A sell moves by at most its price: at 0.02 with a 0.05 step it moves 0.02, lands
                // on zero and stops being movable; the shortfall waits for the next pass.
                var deltaUnit = legs[i].SignedQuantity > 0 ? perUnit : Math.Min(perUnit, prices[i]);
                prices[i] += legs[i].SignedQuantity > 0 ? deltaUnit : -deltaUnit;
                // Subtracting what actually moved, not the step, keeps the remainder right when a
                // sell is clamped.
                improvement -= deltaUnit * qty;
            }
        }

        var improved = new List<LegFill>(legs.Count);
        var net = 0m;
        for (var i = 0; i < legs.Count; i++)
        {
            // A resting fill carries no mid; clear it.
            improved.Add(legs[i] with { Price = prices[i], Mid = null });
            // The net is rebuilt from the moved prices, so it stays below the limit by whatever
            // could not be allocated.
            net += (legs[i].SignedQuantity > 0 ? prices[i] : -prices[i]) * Math.Abs(legs[i].SignedQuantity);
        }

        return new FillQuote(improved, net);
    }

    // A buy leg only moves up; a sell leg only moves down, and not down through zero.
    static bool CanMove(LegFill leg, decimal price) =>
        leg.SignedQuantity > 0 || price > 0;
}
