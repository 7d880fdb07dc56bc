namespace ElsaLor.Options;

/// <summary>How many whole units of a spread a set of legs holds.</summary>
public static class SpreadUnits
{
    /// <summary>
    /// The greatest common divisor of the legs' quantities, signs ignored: +3/-6 is 3 units of a
    /// 1x2. Zero when every quantity is zero.
    /// </summary>
    public static int Of(IEnumerable<int> signedQuantities)
    {
        int units = 0;
        foreach (var quantity in signedQuantities)
        {
            int a = units, b = Math.Abs(quantity);
            while (b != 0) (a, b) = (b, a % b);
            units = a;
        }
        return units;
    }
}
