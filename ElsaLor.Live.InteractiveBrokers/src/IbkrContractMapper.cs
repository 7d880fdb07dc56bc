using System.Globalization;
using ElsaLor.Core.Orders;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>
/// Maps this module's contract model onto IBKR's <see cref="WireContract"/> probes:
/// the underlying identity step, the per-root option enumeration and contract-definition step, the order (BAG) contract,
/// and the VIX reference. Every number is rendered in the invariant culture — a comma decimal would break the wire.
/// </summary>
public static class IbkrContractMapper
{
    // Option and combo routing goes through SMART rather than a fixed venue.
    private const string SmartExchange = "SMART";

    /// <summary>The IBKR security type an underlying is identified under: asset class in, SecType string out.</summary>
    /// <exception cref="ArgumentOutOfRangeException">For an asset class this mapping has no security type for.</exception>
    public static string SecType(OptionUnderlying underlying) => underlying.AssetClass switch
    {
        UnderlyingAssetClass.Index => "IND",
        UnderlyingAssetClass.Equity => "STK",
        _ => throw new ArgumentOutOfRangeException(nameof(underlying), underlying.AssetClass, "No IBKR security type for this asset class."),
    };

    /// <summary>
    /// The identity probe for an underlying — what <c>reqContractDetails</c> resolves into its conId:
    /// security type, symbol, the underlying's venue and currency.
    /// </summary>
    public static WireContract UnderlyingContract(OptionUnderlying underlying) => new()
    {
        SecType = SecType(underlying),
        Symbol = underlying.Symbol,
        Exchange = underlying.BrokerExchange,
        Currency = underlying.Currency,
    };

    /// <summary>
    /// The order contract for the underlying's shares, on the underlying's own venue. Share underlyings carry
    /// their resolved share conId (0 when it is not known).
    /// </summary>
    /// <exception cref="ArgumentException">For any underlying that is not a common stock.</exception>
    public static WireContract EquityOrderContract(OptionUnderlying underlying, int conId = 0) =>
        underlying.AssetClass is not UnderlyingAssetClass.Equity
            ? throw new ArgumentException($"{underlying.Symbol} is an index; there is no share to trade.", nameof(underlying))
            : new WireContract
            {
                SecType = SecType(underlying),
                Symbol = underlying.Symbol,
                Exchange = underlying.BrokerExchange,
                Currency = underlying.Currency,
                ConId = conId,
            };

    /// <summary>
    /// The trading class of one product group — its ticker, the way IBKR's chain lists it: a weeklies or
    /// quarterlies root is its own product and its own trading class, never the underlying's.
    /// </summary>
    /// <exception cref="ArgumentException">For a <c>default(Root)</c>, which has no symbol.</exception>
    public static string TradingClass(Root root) => root.Symbol
        ?? throw new ArgumentException("A default(Root) has no trading class.", nameof(root));

    /// <summary>
    /// The per-root, per-expiry enumeration probe over the product groups the operator enabled — the
    /// trading class names one, since each root lists its contracts separately, the way IBKR's chain is
    /// keyed. Carries no strike, so the broker returns every listing of the root for the expiry, never a filtered subset.
    /// </summary>
    public static WireContract OptionEnumeration(OptionUnderlying underlying, Root root, DateOnly expiry) => new()
    {
        SecType = "OPT",
        Symbol = underlying.Symbol,
        TradingClass = TradingClass(root),
        Exchange = SmartExchange,
        Currency = underlying.Currency,
        LastTradeDateOrContractMonth = expiry.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
    };

    /// <summary>The fully specified option probe for one contract — the shape returned definitions and order legs target.</summary>
    public static WireContract ToIbContract(OptionUnderlying underlying, OptionContract c, int conId = 0) => new()
    {
        SecType = "OPT",
        Symbol = underlying.Symbol,
        TradingClass = TradingClass(c.Root),
        Exchange = SmartExchange,
        Currency = underlying.Currency,
        Multiplier = c.Multiplier.ToString("0.####", CultureInfo.InvariantCulture),
        LastTradeDateOrContractMonth = c.Expiry.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
        Strike = (double)c.Strike,
        Right = c.Right == Right.Call ? "C" : "P",
        ConId = conId,
    };

    /// <summary>
    /// The "VIX" IND contract on CBOE.
    /// </summary>
    public static readonly WireContract VixContract = new()
    {
        Symbol = "VIX",
        SecType = "IND",
        Exchange = "CBOE",
        Currency = "USD",
    };

    /// <summary>The BAG contract a set of legs prices against: each leg by its conId, its quantity as ratio and
    /// its action (BUY or SELL), all routed through SMART.</summary>
    /// <exception cref="ArgumentException">For an empty leg list — a zero-leg pricing box is a caller defect, rejected at the shape's door.</exception>
    public static WireContract BagContract(OptionUnderlying underlying, IReadOnlyList<(OrderLeg Leg, int ConId)> legs)
    {
        // This is checked before anything is built, so a BAG with an empty leg list is never
        // produced.
        if (legs.Count == 0) throw new ArgumentException("A BAG contract needs at least one leg.", nameof(legs));
        // Each leg's quantity becomes its ratio unchanged, so legs of quantity 1 and 2 make a 1:2
        // combo. Any side other than Buy is sent as SELL. Legs keep the caller's order. Legs are
        // named only by the conIds passed in; no strike, expiry or right travels with them. The
        // BAG itself carries the underlying's symbol and currency and routes through SMART, the
        // same as every leg.
        return new WireContract
        {
            SecType = "BAG",
            Symbol = underlying.Symbol,
            Currency = underlying.Currency,
            Exchange = SmartExchange,
            ComboLegs = legs.Select(l => new WireComboLeg
            {
                ConId = l.ConId,
                Ratio = l.Leg.Quantity,
                Action = l.Leg.Side == Side.Buy ? "BUY" : "SELL",
                Exchange = SmartExchange,
                OpenClose = 0,
            }).ToList(),
        };
    }
}
