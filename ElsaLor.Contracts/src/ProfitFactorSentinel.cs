namespace ElsaLor.Contracts;

/// <summary>
/// A profit factor is +∞ when a run has gains and no losses, and JSON has no infinity. On the wire
/// that case reads <see cref="Infinite"/>, a value no real profit factor (never negative) takes.
/// </summary>
public static class ProfitFactorSentinel
{
    /// <summary>The wire value of an infinite (or undefined) profit factor.</summary>
    public const double Infinite = -1;

    /// <summary>The value to write for <paramref name="profitFactor"/>.</summary>
    public static double Encode(double profitFactor)
        => double.IsFinite(profitFactor) ? profitFactor : Infinite;
}
