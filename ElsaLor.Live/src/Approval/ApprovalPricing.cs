/*
 * Prices a pending order for approval: a combo quote from market bids and asks, the max loss of
 * current holdings, and for orders with a limit or stop price, the post-fill max loss shifted by
 * that price. Holdings are merged with leg quantities and passed to the option max-loss
 * calculator. Any non-option position, or an argument error from the calculator, is reported as
 * not calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Options;
using ElsaLor.Options.Margin;

namespace ElsaLor.Live.Approval;

public static class ApprovalPricing
{
    /// <summary>
    /// One shared not-calculated value, returned wherever loss cannot be computed.
    /// </summary>
    private static readonly MaxLoss NotCalculated = new(MaxLossKind.NotCalculated);

    public static ActionPricing Price(
        Order order,
        IReadOnlyDictionary<IInstrument, int> heldBefore,
        OptionMarket? market)
    {
        var (cash, natural) = ComboQuote(order, market);
        var currentLoss = LossOf(heldBefore.Select(h => (h.Key, h.Value)));

        // Market and other types have no target price, so policyAfter stays not calculated.
        var targetNet = order.Type switch
        {
            OrderType.Limit or OrderType.StopLimit => order.NetLimit,
            OrderType.Stop => order.StopTrigger,
            _ => null
        };
        var basis = order.Type switch
        {
            OrderType.Limit or OrderType.StopLimit => PriceBasis.Limit,
            OrderType.Stop => PriceBasis.StopTrigger,
            _ => (PriceBasis?)null
        };

        MaxLoss policyAfter = NotCalculated;
        if (targetNet is { } net)
        {
            // Copied so heldBefore stays unchanged; legs missing from it start at zero.
            var after = new Dictionary<IInstrument, int>(heldBefore);
            foreach (var leg in order.Legs)
                after[leg.Instrument] = after.GetValueOrDefault(leg.Instrument) + leg.SignedQuantity;

            var afterMaxLoss = LossOf(after.Select(c => (c.Key, c.Value)));

            if (afterMaxLoss.Kind == MaxLossKind.Bounded)
            {
                // Only the first leg's multiplier is used. Example: loss 500, net 1.20, multiplier
                // 100 gives 620; net -7 gives max(0, -200) = 0.
                var multiplier = order.Legs[0].Instrument.Multiplier;
                policyAfter = new MaxLoss(
                    MaxLossKind.Bounded,
                    Math.Max(0, afterMaxLoss.Dollars!.Value + net * multiplier));
            }
            else
            {
                policyAfter = afterMaxLoss;
            }
        }

        // A non-positive underlying price is reported as null.
        return new ActionPricing(cash, natural, currentLoss, policyAfter, basis, market?.Underlying is <= 0m ? null : market?.Underlying);
    }

    public static (decimal? Cash, decimal? Natural) ComboQuote(Order order, OptionMarket? market)
    {
        if (market is null)
            return (null, null);

        decimal cash = 0m;
        decimal natural = 0m;
        foreach (var leg in order.Legs)
        {
            var quote = market.GetQuote(leg.Instrument);
            // One leg lacking a bid or an ask voids both prices.
            if (quote is not { Bid: { } bid, Ask: { } ask })
                return (null, null);

            // Example: buy 1 at 1.00/1.10 and sell 1 at 0.40/0.45 gives natural 0.70 and cash
            // 0.55.
            if (leg.Side == Side.Buy)
            {
                natural += ask * leg.Quantity;
                cash += bid * leg.Quantity;
            }
            else
            {
                natural -= bid * leg.Quantity;
                cash -= ask * leg.Quantity;
            }
        }

        return (cash, natural);
    }

    private static MaxLoss LossOf(IEnumerable<(IInstrument Instrument, int Qty)> positions)
    {
        var nonZero = new List<(OptionContract Contract, int Qty)>();
        foreach (var (instrument, qty) in positions)
        {
            if (qty == 0)
                continue;

            // Any nonzero non-option position makes the whole result not calculated.
            if (instrument is not OptionContract contract)
                return NotCalculated;

            nonZero.Add((contract, qty));
        }

        try
        {
            var result = MaxPotentialLoss.Compute(nonZero);
            // A null result from the calculator is treated as unlimited loss.
            return result is { } loss
                ? new MaxLoss(MaxLossKind.Bounded, loss)
                : new MaxLoss(MaxLossKind.Unlimited);
        }
        catch (ArgumentException)
        {
            return NotCalculated;
        }
    }
}
