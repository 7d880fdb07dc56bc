namespace ElsaLor.Core.Orders;

/// <summary>
/// Tells downstream consumers where a fill came from.
/// </summary>
public enum FillOrigin
{
    /// <summary>Regular fill of a placed order.</summary>
    Order = 0,

    /// <summary>Fill produced by the settlement cycle.</summary>
    Settlement = 1,

    /// <summary>Fill produced when an option position is exercised or assigned.</summary>
    Assignment = 2,

    /// <summary>Synthetic fill produced by a corporate action.</summary>
    Adjustment = 3,
}

/// <summary>
/// Wire-stable string form of <see cref="FillOrigin"/>.
/// </summary>
public static class FillOriginExtensions
{
    /// <summary>
    /// Each name is part of the external feed format, so renaming one breaks consumers. A new
    /// FillOrigin member needs its own case here, or WireName throws ArgumentOutOfRangeException,
    /// as it does for undefined casted values.
    /// </summary>
    public static string WireName(this FillOrigin origin) => origin switch
    {
        FillOrigin.Order => "order",
        FillOrigin.Settlement => "settlement",
        FillOrigin.Assignment => "assignment",
        FillOrigin.Adjustment => "adjustment",
        _ => throw new ArgumentOutOfRangeException(nameof(origin), origin, null),
    };
}
