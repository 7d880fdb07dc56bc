using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Orders;

/// <summary>
/// One fill of a whole order. <see cref="NetPrice"/> is the WHOLE fill's net in points (no
/// multiplier): the sum of each leg's signed quantity times its price, so a debit is positive and
/// a credit negative. <see cref="NetPricePerUnit"/> is that net for one unit of the package.
/// </summary>
public sealed record Fill(Guid OrderId, DateTimeOffset Time, IReadOnlyList<LegFill> Legs, decimal NetPrice, decimal Commission)
{
    /// <summary>How the fill came to be.</summary>
    public FillOrigin Origin { get; init; } = FillOrigin.Order;

    /// <summary>The contract adjustment this fill books, when it is one.</summary>
    public ContractAdjustment? Adjustment { get; init; }

    /// <summary>
    /// How many units of the package filled: the greatest common divisor of the leg quantities,
    /// so a 1x2 spread filled 3 times over (3 and 6) is 3 units.
    /// </summary>
    public int Units => Legs.Aggregate(0, (gcd, leg) => Gcd(gcd, Math.Abs(leg.SignedQuantity)));

    /// <summary>The net for one unit of the package.</summary>
    public decimal NetPricePerUnit => Units == 0 ? NetPrice : NetPrice / Units;

    /// <summary>The leg filled on <paramref name="instrument"/>, or null when none is.</summary>
    public LegFill? Leg(IInstrument instrument) => Legs.FirstOrDefault(l => l.Instrument.Equals(instrument));

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
}

/// <summary>
/// One leg of a fill: signed quantity (positive bought), price per share in points, and the mid
/// at the time when the fill model knew it.
/// </summary>
public sealed record LegFill(IInstrument Instrument, int SignedQuantity, decimal Price, decimal? Mid = null);
