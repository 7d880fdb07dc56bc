using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Live;

/// <summary>
/// The session's direction-aware close test at shutdown
/// (DESIGN.md §24.4.7). An order that merely <i>closes</i> an existing
/// position is held across restart (the exposure was already real),
/// while an order that <i>opens or grows</i> and is unfilled at the
/// bell is withdrawn.
/// </summary>
/// <remarks>
/// The test is per leg, fail-closed: every leg must face a non-zero
/// held quantity in the opposite direction, and must not take it past
/// flat. A leg with no holdings is an open; a leg the order would flip
/// gains new exposure and is an open.
/// </remarks>
public static class ShutdownTriage
{
    public static bool ClosesOnly(
        Order order, IReadOnlyDictionary<IInstrument, int> held)
    {
        foreach (OrderLeg leg in order.Legs)
        {
            if (!held.TryGetValue(leg.Instrument, out int current) || current == 0)
            {
                return false;   // an open: no position to close on this leg
            }

            if (Math.Sign(leg.SignedQuantity) == Math.Sign(current))
            {
                return false;   // same direction: grows the exposure
            }

            // Exactly flat is allowed. Holding -3, a buy of 3 leaves the position at zero and
            // passes, while a buy of 4 ends at +1 and fails.
            if (leg.Quantity > Math.Abs(current))
            {
                return false;   // past flat: flips it, opens the other way
            }
        }

        // Reached only when every leg passed. An order with no legs also reaches this line and
        // counts as closing only.
        return true;
    }
}
