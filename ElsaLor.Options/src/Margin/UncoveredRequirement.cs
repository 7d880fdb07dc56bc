namespace ElsaLor.Options.Margin;

/// <summary>
/// The Reg T-style requirement of one uncovered short option: its premium plus a share of the
/// underlying's value less the amount it is out of the money, but never less than the premium plus
/// a smaller share of the underlying (calls) or of the strike (puts). Broad-based indexes are
/// charged 15% and 10%, equities 20% and 10%.
/// </summary>
public static class UncoveredRequirement
{
    /// <summary>One contract's requirement in currency, the multiplier included.</summary>
    public static decimal ForOneContract(OptionContract c, decimal mark, decimal spot, UnderlyingAssetClass assetClass)
    {
        var rate = assetClass == UnderlyingAssetClass.Index ? 0.15m : 0.20m;
        const decimal minimumRate = 0.10m;

        var outOfTheMoney = c.Right == Right.Call ? Math.Max(0m, c.Strike - spot) : Math.Max(0m, spot - c.Strike);
        var minimum = minimumRate * (c.Right == Right.Call ? spot : c.Strike);
        return (mark + Math.Max(rate * spot - outOfTheMoney, minimum)) * c.Multiplier;
    }
}
