namespace ElsaLor.Options;

/// <summary>
/// The greeks supplied with an option quote. Gamma may be missing; <see cref="Iv"/> is the
/// implied volatility under its short name.
/// </summary>
public sealed record Greeks(double Delta, double? Gamma, double Theta, double Vega, double Rho, double ImpliedVol)
{
    public double Iv => ImpliedVol;
}
