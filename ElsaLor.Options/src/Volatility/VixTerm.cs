namespace ElsaLor.Options.Volatility;

/// <summary>
/// A single expiry's option snapshot shaped for VIX integration: the per-strike
/// quotes, the minutes to settlement and the annual risk-free rate.
/// </summary>
public sealed record VixTerm(
    IReadOnlyList<VixStrikeQuotes> Strikes,
    double MinutesToSettlement,
    double AnnualRate);
