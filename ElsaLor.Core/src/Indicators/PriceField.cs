namespace ElsaLor.Core.Indicators;

/// <summary>
/// The price field an indicator reads.
/// </summary>
public enum PriceField
{
    Bid,
    Ask,
    Mid,
    /// <summary>
    /// Last is the traded price, distinct from the quoted Bid and Ask.
    /// </summary>
    Last,
}
