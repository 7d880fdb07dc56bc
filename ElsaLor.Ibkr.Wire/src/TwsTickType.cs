namespace ElsaLor.Ibkr.Wire;

/// <summary>
/// Tick type numbers of market-data cells.
/// </summary>
public static class TwsTickType
{
    /// <summary>
    /// The size cell a tickPrice frame carries with its price: bid, ask and last (live and
    /// delayed) have one; any other price gives -1.
    /// </summary>
    public static int SizeTickTypeFor(int priceTickType) => priceTickType switch
    {
        1 => 0,
        2 => 3,
        4 => 5,
        66 => 69,
        67 => 70,
        68 => 71,
        _ => -1,
    };
}
