using ElsaLor.Core.Orders;

namespace ElsaLor.Live;

/// <summary>
/// Position limits the operator approved for an account.
/// </summary>
public sealed record LiveLimits(
    decimal AccountDailyLoss,
    int? MaxContractsPerLeg,
    int? MaxOpenContracts)
{
    /// <summary>
    /// Whether <paramref name="order"/> would take the account past a limit.
    /// </summary>
    public string? RejectOrder(
        Order order,
        IReadOnlyDictionary<global::ElsaLor.Core.Instruments.IInstrument, int> held)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(held);

        if (MaxContractsPerLeg is { } perLeg)
        {
            // Max throws if the order has no legs; the sign is dropped so a sell of 4 counts the
            // same as a buy of 4.
            var largest = order.Legs.Max(leg => Math.Abs(leg.Quantity));
            if (largest > perLeg)
            {
                return $"Order has a leg of {largest} contract(s); this strategy is approved for at " +
                       $"most {perLeg} per leg.";
            }
        }

        if (MaxOpenContracts is { } open)
        {
            // What the account would hold if the order filled as sent,
            // netting opposing legs the way the broker does.
            var after = new Dictionary<global::ElsaLor.Core.Instruments.IInstrument, int>(held);
            foreach (var leg in order.Legs)
            {
                // Example: holding +3 and selling 5 leaves -2.
                after[leg.Instrument] = after.GetValueOrDefault(leg.Instrument) + leg.SignedQuantity;
            }

            // Longs and shorts both count toward the total.
            var resulting = after.Values.Sum(Math.Abs);
            if (resulting > open)
            {
                return $"Order would leave {resulting} contract(s) open; this strategy is approved for " +
                       $"at most {open}.";
            }
        }

        return null;
    }

    /// <summary>
    /// Whether <paramref name="dailyPnl"/> is at or beyond the daily loss ceiling.
    /// </summary>
    public string? RejectAccountPnl(decimal dailyPnl)
    {
        // AccountDailyLoss is a positive amount; with 500, a P&L of -499.99 passes and -500 is
        // rejected.
        if (dailyPnl > -AccountDailyLoss)
        {
            return null;
        }

        return $"Account is down {Math.Abs(dailyPnl):0.00} for the day, at or beyond the " +
               $"{AccountDailyLoss:0.00} ceiling set for this account.";
    }
}
