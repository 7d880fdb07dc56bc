namespace ElsaLor.Data.Common;

/// <summary>
/// Shared price arithmetic. Exchange prices arrive as double and are held at 4 decimal places,
/// half-even.
/// </summary>
public static class PriceConversion
{
    /// <returns>The 4dp decimal price, or null where no valid price exists (missing, NaN or beyond decimal range)</returns>
    public static decimal? ToPrice(double? value)
    {
        // NaN, infinities and magnitudes past decimal range are turned away here. The decimal cast
        // below would throw on them.
        if (value is not { } price || double.IsNaN(price) || Math.Abs(price) > (double)decimal.MaxValue)
        {
            return null;
        }

        // Half-even at the fifth place: 2.00005 becomes 2.0000 and 2.00015 becomes 2.0002.
        return Math.Round((decimal)price, 4, MidpointRounding.ToEven);
    }

    /// <returns>A usable ask - a valid price above zero - or null</returns>
    public static decimal? ToAskPrice(double? value)
    {
        var price = ToPrice(value);
        // A zero or negative ask counts as no ask.
        return price is > 0m ? price : null;
    }

    /// <returns>Whether the strike sits on a multiple of this listing's reported tick</returns>
    public static bool IsOnStrikeTick(double strike, decimal strikeTick) =>
        Math.Round((decimal)strike, 4, MidpointRounding.ToEven) % strikeTick == 0m;

    /// <returns>The 4dp decimal strike, or ArgumentException where it does not round-trip to a clean tick multiple</returns>
    public static decimal StrikeToDecimal(double strike, decimal strikeTick)
    {
        // Rounded first, so the tick test checks the same value that is returned.
        var value = Math.Round((decimal)strike, 4, MidpointRounding.ToEven);
        // Strike 2.5 with tick 0.5 passes. Strike 2.55 leaves 0.05 and throws. A zero tick throws
        // DivideByZeroException.
        if (value % strikeTick != 0m)
        {
            throw new ArgumentException(
                $"Strike {strike} does not round-trip to a clean {strikeTick} multiple ({value}).",
                nameof(strike));
        }

        return value;
    }
}
