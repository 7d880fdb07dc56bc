namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// A market rule from reqMarketRule: the price bands that set the valid
/// price increment for contracts sharing the rule id.
/// </summary>
public sealed record MarketRule(int Id, IReadOnlyList<PriceBand> Bands)
{
    /// <summary>No rule — empty bands.</summary>
    public static MarketRule None { get; } = new(0, Array.Empty<PriceBand>());

    /// <summary>Increment at a price: the band with the greatest low-edge ≤ |price|; below the lowest edge, the lowest band's; 0 when there are no bands.</summary>
    public decimal IncrementAt(decimal price)
    {
        // The sign is ignored: with bands {0→0.01, 3→0.05}, both 4 and -4 give 0.05.
        var p = Math.Abs(price);
        PriceBand? atOrBelow = null, lowest = null;
        // Bands may come in any order, since the scan tracks the lowest edge and the best edge
        // together.
        foreach (var b in Bands)
        {
            if (lowest == null || b.LowEdge < lowest.LowEdge) lowest = b;
            if (b.LowEdge <= p && (atOrBelow == null || b.LowEdge > atOrBelow.LowEdge)) atOrBelow = b;
        }
        return (atOrBelow ?? lowest)?.Increment ?? 0m;
    }
}
