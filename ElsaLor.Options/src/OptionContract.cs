using ElsaLor.Core.Instruments;

namespace ElsaLor.Options;

/// <summary>
/// A listed option contract — the unique identity of a tradeable option.
/// </summary>
public sealed record OptionContract(
    Root Root,
    DateOnly Expiry,
    decimal Strike,
    Right Right,
    decimal Multiplier = 100m) : IExpiringInstrument
{
    /// <summary>Padded OCC symbol, e.g. <c>SPXW  260523C00722500</c>.</summary>
    public string Symbol => OccSymbol.Padded(this);
}
