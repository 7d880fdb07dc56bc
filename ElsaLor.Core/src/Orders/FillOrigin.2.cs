namespace ElsaLor.Core.Orders;

/// <summary>
/// How a fill came to be.
/// </summary>
public enum FillOrigin
{
    /// <summary>A native order working in the order book.</summary>
    Order,

    /// <summary>A finished contract's expiry payout settling its holding to cash.</summary>
    Settlement,

    /// <summary>An assignment off a physically settled contract.</summary>
    Assignment,

    /// <summary>A contract adjustment booked at the session's close.</summary>
    Adjustment,
}
