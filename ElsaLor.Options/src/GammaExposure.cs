namespace ElsaLor.Options;

/// <summary>
/// Gamma exposure by strike: each option's gamma times its open interest times the contract
/// multiplier, scaled to the dollar value of a one-per-cent move in the underlying, with calls
/// signed positive and puts negative, summed per strike.
///
/// <para><b>Net and absolute per strike both.</b> The net figure is the literature's GEX: where
/// it peaks above the spot is where dealers' hedging is estimated to pin the price. The
/// absolute figure is where option activity concentrates regardless of side, which is what a
/// wall, a support or a strike-selection landmark is actually read off. They are different
/// measures and the strategy picks the one it means.</para>
///
/// <para><b>A computed number in dollar terms, not an observed one.</b> Gamma is computed rather
/// than observed and open interest is a daily figure, so this is a slow point-in-time landmark,
/// with the sign convention an inference rather than an observation. It is a conditioning input,
/// never a signal to trade on its own.</para>
///
/// <para>A quote without open interest, or without a finite gamma, is left out of the profile,
/// and the profile counts how many were left out for each reason.</para>
/// </summary>
public static class GammaExposure
{
    /// <summary>
    /// A one-per-cent move in the underlying, the scenario the per-unit gamma is scaled to: the
    /// dollar gamma at each strike is gamma times spot squared times this. A strategy that wants
    /// another move rescales <see cref="GammaExposureStrike.NetGex"/> and
    /// <see cref="GammaExposureStrike.AbsoluteGex"/> itself.
    /// </summary>
    public const double MoveFraction = 0.01;

    /// <summary>
    /// The gamma exposure profile of one expiry of one root, with the peaks of the absolute and
    /// the net figure; both peaks are null when no strike carries any exposure.
    /// </summary>
    /// <param name="quotes">The quotes of one expiry of one root. Quotes across expiries or roots
    /// are refused.</param>
    /// <param name="spot">The underlying's price; must be positive.</param>
    public static GammaExposureProfile ByStrike(IEnumerable<OptionQuote> quotes, decimal spot)
    {
        ArgumentNullException.ThrowIfNull(quotes);

        var list = quotes as IReadOnlyList<OptionQuote> ?? quotes.ToList();

        // Checked before spot and before the expiry and root check, so a strategy that never
        // declared open interest is told how to declare it rather than being refused for its
        // inputs.
        if (list.Any(q => !q.OpenInterestDeclared))
        {
            throw new InvalidOperationException(
                "GammaExposure.ByStrike needs open interest, and this strategy does not declare it. Add `public override OptionDataSpec DefineOptionData() => OptionDataSpec.Of(OptionData.OpenInterest);` to the strategy.");
        }

        if (spot <= 0m) throw new ArgumentOutOfRangeException(nameof(spot), spot, "Spot must be positive.");

        // Both lists are sorted (roots ordinally) so the refusal message reads the same whatever
        // order the quotes came in.
        var expiries = list.Select(q => q.Expiry).Distinct().OrderBy(e => e).ToList();
        var roots = list.Select(q => q.Contract.Root.Symbol).Distinct().OrderBy(r => r, StringComparer.Ordinal).ToList();
        if (expiries.Count > 1 || roots.Count > 1)
        {
            throw new ArgumentException(
                $"GammaExposure.ByStrike takes one expiry of one root, but got expiries " +
                $"[{string.Join(", ", expiries.Select(e => e.ToString("yyyy-MM-dd")))}] and roots " +
                $"[{string.Join(", ", roots)}]; filter to one expiry first.",
                nameof(quotes));
        }

        // Spot squared times the move; at spot 400 this is 400 * 400 * 0.01 = 1600 dollars per
        // unit of gamma per contract share.
        var dollarGammaPerUnitMove = (double)spot * (double)spot * MoveFraction;

        // Keyed by strike, which is exact for one expiry of one root: two contracts sharing a
        // strike here would have to be two rights, and those are the two halves of the split.
        var byStrike = new SortedDictionary<decimal, (double call, double put)>();
        var noGamma = 0;
        var noOi = 0;

        foreach (var q in list)
        {
            // Missing open interest is counted before gamma, so a quote lacking both counts once,
            // as no open interest.
            if (q.OpenInterest is not { } oi) { noOi++; continue; }

            // NaN or infinite gamma would poison the whole strike's sum, so it is counted and
            // skipped like a missing one.
            if (q.Gamma is not { } gamma || !double.IsFinite(gamma)) { noGamma++; continue; }

            var dollars = gamma * oi * (double)q.Contract.Multiplier * dollarGammaPerUnitMove;
            var (call, put) = byStrike.TryGetValue(q.Strike, out var held) ? held : (0d, 0d);
            // Anything that is not a call is treated as a put and subtracted, which gives puts
            // their negative sign.
            byStrike[q.Strike] = q.Right == Right.Call
                ? (call + dollars, put)
                : (call, put - dollars);
        }

        var strikes = byStrike
            .Select(kv => new GammaExposureStrike(kv.Key, kv.Value.call, kv.Value.put))
            .ToList();

        // Nothing survived: nothing to report a peak over, and null is a clean answer where a
        // default value would not be - it would read as a confident "no wall".
        if (strikes.Count == 0 || strikes.All(s => s.AbsoluteGex == 0d))
        {
            return new GammaExposureProfile(strikes, null, null, noGamma, noOi);
        }

        // The range comes from every quote, including the ones left out, so a peak is flagged as
        // sitting at the edge of the quoted chain, not merely of the strikes that survived.
        var low = list.Min(q => q.Strike);
        var high = list.Max(q => q.Strike);

        return new GammaExposureProfile(strikes, Peak(strikes, s => s.AbsoluteGex, spot, low, high),
            Peak(strikes, s => s.NetGex, spot, low, high), noGamma, noOi);
    }

    /// <summary>
    /// The argmax of a per-strike figure. A tie resolves to the strike nearest spot and then to
    /// the lower one, so the report does not change with the order the quotes arrived in.
    /// </summary>
    private static GammaExposurePeak Peak(List<GammaExposureStrike> strikes,
        Func<GammaExposureStrike, double> value, decimal spot, decimal low, decimal high)
    {
        // The caller guarantees at least one strike, so index zero exists.
        var best = strikes[0];
        var bestValue = value(best);

        foreach (var candidate in strikes.Skip(1))
        {
            var v = value(candidate);
            // Relative, because these are dollars of notional: an absolute epsilon would call
            // two adjacent strikes' genuinely different totals a tie.
            var tolerance = 1e-9 * Math.Max(Math.Abs(v), Math.Abs(bestValue));

            // Strikes arrive in ascending order and a tie replaces the best only when strictly
            // nearer spot, so an equidistant tie keeps the lower strike.
            if (v > bestValue + tolerance ||
                (Math.Abs(v - bestValue) <= tolerance && Math.Abs(candidate.Strike - spot) < Math.Abs(best.Strike - spot)))
            {
                best = candidate;
                bestValue = v;
            }
        }

        // A peak at the lowest or highest quoted strike may have a larger value just past the
        // chain, so it is flagged.
        return new GammaExposurePeak(best.Strike, bestValue, best.Strike == low || best.Strike == high);
    }
}
