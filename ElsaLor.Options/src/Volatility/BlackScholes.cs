namespace ElsaLor.Options.Volatility;

/// <summary>
/// Closed-form Black-Scholes primitives. This class exposes only what's needed
/// for greek derivations.
/// </summary>
public static class BlackScholes
{
    /// <summary>
    /// This is 1/√(2π), the normal PDF's scaling factor.
    /// </summary>
    private const double InvSqrt2Pi = 0.3989422804014327;

    /// <summary>Standard normal PDF: φ(x) = (1/√(2π)) · e^(−x²/2).</summary>
    public static double NormalPdf(double x) => InvSqrt2Pi * Math.Exp(-0.5 * x * x);

    /// <summary>
    /// Inverse of the standard normal CDF — given a probability, returns the
    /// standard normal quantile (z-score).
    ///
    /// Piecewise rational approximation: one polynomial ratio for the central
    /// region (|p − 0.5| ≤ 0.425) and two for the tails.
    ///
    /// Domain: <c>p</c> must be in (0, 1). At exactly 0 or 1 the quantile is
    /// ±∞; we throw instead of returning a sentinel because callers should be
    /// clamping deep-ITM / deep-OTM deltas before reaching here.
    /// </summary>
    public static double InverseNormalCdf(double p)
    {
        // Written as a negated range test so NaN also throws.
        if (!(p > 0 && p < 1))
            throw new ArgumentOutOfRangeException(nameof(p), p, "p must be strictly between 0 and 1.");

        // Central region
        var q = p - 0.5;
        // Central branch covers p from 0.075 to 0.925.
        if (Math.Abs(q) <= 0.425)
        {
            // 0.180625 is 0.425², so r falls from 0.180625 at p = 0.5 to zero at the branch edge.
            var r = 0.180625 - q * q;
            var numerator = ((((((r * 2509.0809287301227 + 33430.57558358813) * r + 67265.7709270087) * r
                + 45921.95393154987) * r + 13731.69376550946) * r + 1971.5909503065513) * r
                + 133.14166789178438) * r + 3.3871328727963665;
            var denominator = ((((((r * 5226.495278852854 + 28729.085735721943) * r + 39307.89580009271) * r
                + 21213.794301586597) * r + 5394.196021424751) * r + 687.1870074920579) * r
                + 42.31333070160091) * r + 1;
            // The result is odd in q, so p = 0.5 returns exactly 0.
            return q * numerator / denominator;
        }

        // Tails: work on the smaller of p and 1 − p, then re-apply the sign.
        var tail = Math.Sqrt(-Math.Log(q < 0 ? p : 1 - p));
        double magnitude;
        if (tail <= 5)
        {
            tail -= 1.6;
            magnitude = (((((((tail * 0.0007745450142783414 + 0.022723844989269184) * tail + 0.2417807251774506) * tail
                + 1.2704582524523684) * tail + 3.6478483247632045) * tail + 5.769497221460691) * tail
                + 4.630337846156546) * tail + 1.4234371107496835)
                / (((((((tail * 1.0507500716444169e-09 + 0.0005475938084995345) * tail + 0.015198666563616457) * tail
                + 0.14810397642748008) * tail + 0.6897673349851) * tail + 1.6763848301838038) * tail
                + 2.053191626637759) * tail + 1);
        }
        else
        {
            tail -= 5;
            magnitude = (((((((tail * 2.0103343992922881e-07 + 2.7115555687434876e-05) * tail + 0.0012426609473880784) * tail
                + 0.026532189526576124) * tail + 0.29656057182850487) * tail + 1.7848265399172913) * tail
                + 5.463784911164114) * tail + 6.657904643501103)
                / (((((((tail * 2.0442631033899397e-15 + 1.421511758316446e-07) * tail + 1.8463183175100548e-05) * tail
                + 0.0007868691311456133) * tail + 0.014875361290850615) * tail + 0.1369298809227358) * tail
                + 0.599832206555888) * tail + 1);
        }

        // Tail values are computed as positive magnitudes, so the sign comes from which side of
        // 0.5 p lies on.
        return q < 0 ? -magnitude : magnitude;
    }

    /// <summary>
    /// Derives gamma from a quoted delta, vega and IV: recovers d1 from the call
    /// delta, then gamma = φ(d1)² / (σ · vega). Put deltas are shifted by +1 to
    /// their call equivalent. Returns <c>null</c> when any input is missing,
    /// non-finite or out of range.
    /// </summary>
    public static double? GammaFromDeltaVega(Right right, double? delta, double? vega, double? iv)
    {
        if (delta is null || vega is null || iv is null) return null;
        if (!double.IsFinite(iv.Value) || !double.IsFinite(vega.Value)) return null;
        // The negated comparisons also reject NaN.
        if (!(iv.Value > 0) || !(vega.Value > 0)) return null;

        // Put delta −0.3 maps to call delta 0.7.
        var callDelta = right == Right.Call ? delta.Value : delta.Value + 1;
        // A delta of exactly 0 or 1 is rejected here so InverseNormalCdf never throws.
        if (!(callDelta > 0 && callDelta < 1)) return null;

        var pdf = NormalPdf(InverseNormalCdf(callDelta));
        // Since vega = Sφ(d1)√T and gamma = φ(d1)/(Sσ√T), φ(d1)²/(σ·vega) equals gamma without
        // needing spot or time.
        var gamma = pdf * pdf / (iv.Value * vega.Value);
        return double.IsFinite(gamma) ? gamma : null;
    }

    /// <summary>Closed-form Black-Scholes gamma: φ(d1) / (S · σ · √T).</summary>
    public static double ClosedFormGamma(double spot, double strike, double iv, double years, double rate)
    {
        // No inputs are checked; zero years or IV divides by zero and yields a non-finite value.
        var sqrtYears = Math.Sqrt(years);
        var d1 = (Math.Log(spot / strike) + (rate + iv * iv / 2) * years) / (iv * sqrtYears);
        return NormalPdf(d1) / (spot * iv * sqrtYears);
    }
}
