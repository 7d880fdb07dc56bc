namespace ElsaLor.Options;

/// <summary>One strike's gamma exposure in dollars: calls positive, puts already negative.</summary>
public sealed record GammaExposureStrike(decimal Strike, double CallGex, double PutGex)
{
    /// <summary>Calls and puts netted: the literature's GEX.</summary>
    public double NetGex => CallGex + PutGex;

    /// <summary>Calls and puts both counted as exposure, whatever the side.</summary>
    public double AbsoluteGex => CallGex - PutGex;
}

/// <summary>The strike where a figure peaks; <see cref="AtChainEdge"/> when it is the lowest or highest quoted strike.</summary>
public sealed record GammaExposurePeak(decimal Strike, double Value, bool AtChainEdge);

/// <summary>
/// The gamma exposure of one expiry of one root, strike by strike, with its peaks (null when no
/// strike carries exposure) and how many quotes were left out for want of gamma or open interest.
/// </summary>
public sealed record GammaExposureProfile(
    IReadOnlyList<GammaExposureStrike> Strikes,
    GammaExposurePeak? AbsolutePeak,
    GammaExposurePeak? NetPeak,
    int WithoutGamma,
    int WithoutOpenInterest);
