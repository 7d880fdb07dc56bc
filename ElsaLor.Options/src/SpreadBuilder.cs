using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;

namespace ElsaLor.Options;

/// <summary>Builds a multi-leg option order and closes the gap between two things that both normally want the same
/// number: a spread's <b>natural price</b>, and the <b>sign and meaning</b> of <c>Order.LimitPrice</c>.</summary>
/// <remarks>A credit is held as a negative net and a debit as a positive one. A net given per contract is scaled
/// by the package's units when the order is built; the <c>PerOrder</c> variants take the net unscaled.</remarks>
public sealed partial class SpreadBuilder
{
    /// <summary>
    /// Legs keep the order they were added in. Nothing here stops the same contract being added
    /// twice.
    /// </summary>
    private readonly List<OrderLeg> _legs = [];
    /// <summary>
    /// This is held already signed: negative for a credit, positive for a debit. A later pricing
    /// call replaces an earlier one of either kind.
    /// </summary>
    private decimal? _netLimit;
    /// <summary>
    /// Every pricing call writes this together with _netLimit, so a per-order flag never lingers
    /// from an earlier per-contract price.
    /// </summary>
    private bool _netLimitPerOrder;
    private decimal? _stopTrigger;
    private bool _stopTriggerPerOrder;
    private bool _atMarket;

    /// <summary>Sell a leg of <paramref name="quantity"/>.</summary>
    public SpreadBuilder Sell(OptionContract contract, int quantity = 1)
    {
        _legs.Add(new OrderLeg(contract, Side.Sell, quantity));
        return this;
    }

    /// <summary>Buy a leg of <paramref name="quantity"/>.</summary>
    public SpreadBuilder Buy(OptionContract contract, int quantity = 1)
    {
        _legs.Add(new OrderLeg(contract, Side.Buy, quantity));
        return this;
    }

    /// <summary>Price this spread as a <b>credit</b> per contract: the net limit is the credit with its sign
    /// inverted.</summary>
    public SpreadBuilder ForCredit(decimal credit)
    {
        // For example, a credit of 1.20 becomes a net of -1.20, and ToOrderNet with units of 100
        // makes it -120.
        _netLimit = -credit;
        // This is reset so that a per-order price set earlier does not leave this credit unscaled.
        _netLimitPerOrder = false;
        return this;
    }

    /// <summary>Price this spread as a <b>debit</b> per contract: the net limit is the debit as a positive net.
    /// The same guard as <see cref="ForCredit"/>, for the other payout direction.</summary>
    public SpreadBuilder ForDebit(decimal debit)
    {
        _netLimit = debit;
        _netLimitPerOrder = false;
        return this;
    }

    /// <summary>Price this spread as a <b>credit</b> for the whole order, unscaled. The counterpart to
    /// <see cref="ForCredit"/> for callers whose credit is already per order.</summary>
    public SpreadBuilder ForCreditPerOrder(decimal credit)
    {
        // The sign rule is the same as ForCredit, but ToOrderNet passes it through: a credit of
        // 120 stays -120.
        _netLimit = -credit;
        _netLimitPerOrder = true;
        return this;
    }

    /// <summary>Price this spread as a <b>debit</b> for the whole order, unscaled. The counterpart to
    /// <see cref="ForDebit"/>.</summary>
    public SpreadBuilder ForDebitPerOrder(decimal debit)
    {
        _netLimit = debit;
        _netLimitPerOrder = true;
        return this;
    }

    /// <summary>Set the spread's stop trigger at <paramref name="triggerNet"/> per contract.</summary>
    public SpreadBuilder StopAt(decimal triggerNet)
    {
        // The trigger is stored with the caller's sign. Unlike the pricing calls, it is not
        // inverted.
        _stopTrigger = triggerNet;
        _stopTriggerPerOrder = false;
        return this;
    }

    /// <summary>Stop trigger with an unscaled net, the <see cref="StopAt"/> counterpart for a net already per
    /// order.</summary>
    public SpreadBuilder StopAtPerOrder(decimal triggerNet)
    {
        _stopTrigger = triggerNet;
        _stopTriggerPerOrder = true;
        return this;
    }

    /// <summary>No net limit: a market order.</summary>
    public SpreadBuilder AtMarket()
    {
        _atMarket = true;
        return this;
    }

    /// <summary>Build and return the spread's <see cref="Order"/> as a day order.</summary>
    public Order Day() => Build(TimeInForce.Day);

    /// <summary>Build and return the spread's <see cref="Order"/> as a good-till-cancelled order.</summary>
    public Order Gtc() => Build(TimeInForce.Gtc);

    /// <summary>Scales a per-contract net by <paramref name="units"/>, or passes a per-order net through;
    /// <c>null</c> stays <c>null</c>.</summary>
    private static decimal? ToOrderNet(decimal? price, bool alreadyPerOrder, int units) =>
        price is null ? null : alreadyPerOrder ? price.Value : price.Value * units;
}
