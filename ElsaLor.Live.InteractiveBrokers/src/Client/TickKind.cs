namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// Kinds of market-data tick values.
/// </summary>
public enum TickKind
{
    /// <summary>
    /// The numbers are explicit, so new members must not renumber existing ones.
    /// </summary>
    Bid = 0,
    Ask = 1,
    Last = 2,
    Close = 3,
    BidSize = 4,
    AskSize = 5,
    Computation = 6,
    High = 7,
    Low = 8,
    Open = 9,
    CallOpenInterest = 10,
    PutOpenInterest = 11,
}
