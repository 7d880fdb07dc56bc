using System.Globalization;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// Closes held option legs at the quote for their side: a long at the bid, a short at the ask,
/// as marketable orders. A leg without a usable quote is not closed this slice. Shared by every
/// spread that closes at a marketable price.
/// </summary>
internal sealed class MarketableCloser(
    Func<OptionChain> chain,
    Func<Order, OrderTicket> submit,
    IStrategyLogger log)
{
    /// <summary>
    /// Marks <paramref name="close"/> marketable, at the larger of its own limit and the most the
    /// close of its legs might cost at expiry. Where that cost is not defined the order is marked
    /// marketable without a price.
    /// </summary>
    public static Order AsMarketableClose(Order close)
    {
        ArgumentNullException.ThrowIfNull(close);

        var legs = new List<(OptionContract Option, int Quantity)>(close.Legs.Count);

        foreach (var leg in close.Legs)
        {
            if (leg.Instrument is not OptionContract option)
            {
                throw new ArgumentException($"{leg.Instrument} is not an option.", nameof(close));
            }

            // Negated because the close order's legs are opposite to the held position; this
            // recovers the held quantity.
            legs.Add((option, -leg.SignedQuantity));
        }

        var mostItCanCost = MostItCanCost(legs);
        // The larger of the close's own limit and the bound is used, so the bound never tightens a
        // limit the caller already set.
        return close.AsMarketable(mostItCanCost is { } ask ? Math.Max(ask, close.NetLimit) : null);
    }

    /// <summary>
    /// The most closing exactly these held legs might cost at their expiry value, taken over the
    /// underlying at every leg's strike and at zero: between those points the value is linear, so
    /// the largest cost sits at one of them. Null when the legs are net short calls, whose cost
    /// has no bound as the underlying rises, and when no candidate price makes the close cost
    /// anything.
    /// </summary>
    public static decimal? MostItCanCost(IReadOnlyList<(OptionContract Option, int Quantity)> legs)
    {
        // Net short calls lose without limit as the underlying rises, so there is no finite worst
        // case to price at.
        var callShares = legs.Where(l => l.Option.Right == Right.Call).Sum(l => l.Quantity);
        if (callShares < 0) return null;

        decimal mostItCanCost = 0;

        // Zero is added to the candidates because put payoffs peak there; the payoff is linear
        // between strikes, so checking these points is enough.
        foreach (var strike in legs.Select(l => l.Option.Strike).Append(0m))
        {
            decimal closeValue = 0m;

            foreach (var (option, quantity) in legs)
            {
                var payoff = option.Right == Right.Call
                    ? Math.Max(0m, strike - option.Strike)
                    : Math.Max(0m, option.Strike - strike);

                // Closing costs the negation of the held value: a short call at 100 with the
                // underlying at 110 costs 10 per share to close.
                closeValue += -(decimal)quantity * payoff;
            }

            mostItCanCost = Math.Max(mostItCanCost, closeValue);
        }

        if (mostItCanCost <= 0) return null;

        return mostItCanCost;
    }

    public OrderTicket? CloseAsOneCombo(
        string caller,
        IReadOnlyList<(OptionContract Option, int Quantity)> legs,
        bool warn)
    {
        var builder = new SpreadBuilder();
        decimal signed = 0m;
        // Decides whether a blown-out long is worth warning about: with no shorts, nothing is
        // waiting on the long.
        var anyShort = legs.Any(l => l.Quantity < 0);

        foreach (var (option, quantity) in legs)
        {
            var contractQuote = chain().Get(option);

            // Any unpriceable leg refuses the whole combo; the caller is then free to close legs
            // on their own.
            if (contractQuote is null) return null;

            if (contractQuote.Quote.IsBlownOut)
            {
                if (warn && quantity > 0 && anyShort)
                {
                    log.Warn($"{caller}: the quote for long {option.Symbol} is blown out " +
                        $"({Side(contractQuote.Bid)} / {Side(contractQuote.Ask)}), so its group cannot close as one order " +
                        "this slice: its shorts are closed on their own, and the long once it can be priced.");
                }

                return null;
            }

            var absoluteQuantity = Math.Abs(quantity);

            if (quantity > 0)
            {
                if (contractQuote.Bid is not { } bid) return null;

                builder.Sell(option, absoluteQuantity);
                // A sale brings credit, so it reduces the signed net; a purchase adds debit.
                signed -= bid * absoluteQuantity;
            }
            else
            {
                if (contractQuote.Ask is not { } ask) return null;

                builder.Buy(option, absoluteQuantity);
                signed += ask * absoluteQuantity;
            }
        }

        // Reached only after the loop, so an empty leg list sends no order.
        if (legs.Count == 0) return null;

        // A non-negative net is a debit, a negative one a credit sent as its positive amount.
        return submit(signed >= 0 ? builder.ForDebitPerOrder(signed).Day().AsMarketable(MostItCanCost(legs)) : builder.ForCreditPerOrder(-signed).Day().AsMarketable(MostItCanCost(legs)));
    }

    public OrderTicket? CloseSingleLeg(string caller, OptionContract contract, int quantity, bool warn)
    {
        var where = contract.Symbol;
        // Every refusal below ends with the same retry note, since the caller sends the close
        // again each slice.
        var retry = " " + caller + " sends it again on the next slice.";
        var contractQuote = chain().Get(contract);

        if (contractQuote is null)
        {
            return NotClosed(warn, $"{caller}: no quote for {where}; cannot close this slice.{retry}");
        }

        if (contractQuote.Quote.IsBlownOut)
        {
            var bid = contractQuote.Bid;
            var ask = contractQuote.Ask;

            return NotClosed(warn, $"{caller}: the quote for {(quantity > 0 ? "long" : "short")} {where} " +
                $"is blown out ({Side(bid)} / {Side(ask)}), too wide to close at.{retry}");
        }

        // A long closes at the bid and a short at the ask, as a marketable order.
        var absoluteQuantity = Math.Abs(quantity);

        if (quantity > 0)
        {
            if (contractQuote.Bid is not { } sellBid)
            {
                return NotClosed(warn, $"{caller}: no bid for long {where}.{retry}");
            }

            return submit(new SpreadBuilder().Sell(contract, absoluteQuantity).ForCredit(sellBid).Day()
                .AsMarketable(null));
        }

        if (contractQuote.Ask is not { } buyAsk)
        {
            return NotClosed(warn, $"{caller}: no ask for short {where}.{retry}");
        }

        return submit(new SpreadBuilder().Buy(contract, absoluteQuantity).ForDebit(buyAsk).Day()
            .AsMarketable(null));
    }

    /// <summary>
    /// Why a close sent nothing this slice, logged as a warning when the caller asked for one.
    /// </summary>
    private OrderTicket? NotClosed(bool warn, string why)
    {
        if (warn) log.Warn(why);

        return null;
    }

    private static string Side(decimal? price) => price is { } value ? value.ToString("0.00", CultureInfo.InvariantCulture) : "none";
}
