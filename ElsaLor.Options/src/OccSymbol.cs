using System.Globalization;
using ElsaLor.Core;

namespace ElsaLor.Options;

public static class OccSymbol
{
    private static string Tail(OptionContract c)
    {
        // Invariant culture keeps the date digits fixed whatever the host locale.
        var date = c.Expiry.ToString("yyMMdd", CultureInfo.InvariantCulture);
        var side = c.Right == Right.Call ? "C" : "P";
        // Strike in thousandths, rounded half away from zero: 42.5 gives 00042500.
        var milli = (long)Math.Round(c.Strike * 1000m, 0, MidpointRounding.AwayFromZero);
        return $"{date}{side}{milli:D8}";
    }

    // Always 21: 6-char padded root + 6-digit date + side + 8-digit strike.
    public static string Padded(OptionContract c) => c.Root.ToString().PadRight(6) + Tail(c);

    // Root + tail, no padding.
    public static string Compact(OptionContract c) => $"{c.Root}{Tail(c)}";
}
