using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Portfolios;

/// <summary>
/// A holding in one instrument: signed whole contracts at an average price. The average is
/// weighted on adds, unchanged on reduces, and the fill price for what remains after a flip.
/// </summary>
public sealed class Position(IInstrument instrument) : IPosition
{
    public IInstrument Instrument { get; } = instrument;
    public int Quantity { get; private set; }
    public decimal AveragePrice { get; private set; }
    public bool IsOpen => Quantity != 0;

    /// <summary>
    /// Applies a fill of <paramref name="signedQuantity"/> at <paramref name="price"/> and returns
    /// the points it realized: per share, times the contracts closed, without the multiplier.
    /// </summary>
    public decimal ApplyFill(int signedQuantity, decimal price)
    {
        var before = Quantity;
        Quantity += signedQuantity;
        if (before == 0 || Math.Sign(before) == Math.Sign(signedQuantity))
        {
            AveragePrice = (AveragePrice * Math.Abs(before) + price * Math.Abs(signedQuantity)) / Math.Abs(Quantity);
            return 0m;
        }

        var closed = Math.Min(Math.Abs(before), Math.Abs(signedQuantity));
        var realized = closed * (price - AveragePrice) * Math.Sign(before);
        if (Math.Sign(Quantity) == -Math.Sign(before)) AveragePrice = price;
        return realized;
    }
}
