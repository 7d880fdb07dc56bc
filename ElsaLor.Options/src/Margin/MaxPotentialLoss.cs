using ElsaLor.Core.Instruments;

namespace ElsaLor.Options.Margin;

/// <summary>
/// The maximum loss at expiry of a same-expiry option group. The loss is the negated minimum,
/// over candidate settlements <c>S~</c>, of
/// <c>sum over legs of contracts · intrinsic(S~) · multiplier</c>.
/// </summary>
/// <remarks>
/// <para>
/// The group's value at expiry is piecewise linear with kinks only at strikes, so the
/// minimum-payoff point lies on a strike or at zero. Candidates therefore run over all
/// distinct strikes plus zero. Beyond the highest strike a group that is not net short calls
/// does not lose more, so no further candidates are needed.
/// </para>
/// </remarks>
public static class MaxPotentialLoss
{
    /// <summary>
    /// The maximum loss at expiry (zero or positive), or <c>null</c> when the group is net short
    /// calls and its loss is therefore unbounded.
    /// </summary>
    /// <param name="legs">The legs, all of one expiry.</param>
    public static decimal? Compute(IReadOnlyList<(OptionContract Contract, int Contracts)> legs)
    {
        ArgumentNullException.ThrowIfNull(legs);

        // With no legs there is nothing to lose, so the result is zero and not null.
        if (legs.Count == 0)
        {
            return 0m;
        }

        var expiries = legs.Select(l => l.Contract.Expiry).Distinct().OrderBy(e => e).ToList();
        if (expiries.Count > 1)
        {
            var shown = string.Join(", ", expiries.Select(e => e.ToString("yyyy-MM-dd")));
            throw new ArgumentException(
                $"All legs must share one expiry; got {expiries.Count}: {shown}.",
                nameof(legs));
        }

        // A group that is net short calls loses without bound as the underlying rises.
        var netCalls = legs.Where(l => l.Contract.Right == Right.Call).Sum(l => (decimal)l.Contracts * l.Contract.Multiplier);
        // Short-call contracts are weighted by multiplier, so a long call on a larger multiplier
        // can offset several shorts.
        if (netCalls < 0m)
        {
            return null;
        }

        // Every distinct strike plus zero.
        var strikes = legs.Select(l => l.Contract.Strike).Append(0m).Distinct();
        // Starting at zero keeps the result non-negative, so a group that gains at every candidate
        // reports zero loss.
        decimal worst = 0m;
        foreach (var candidate in strikes)
        {
            decimal payoff = 0m;
            foreach (var (c, k) in legs)
            {
                var intrinsic = c.Right == Right.Call ? Math.Max(0m, candidate - c.Strike) : Math.Max(0m, c.Strike - candidate);
                // Payoff is signed by the contract count: shorts subtract and longs add.
                payoff += k * intrinsic * c.Multiplier;
            }

            if (payoff < worst)
            {
                worst = payoff;
            }
        }

        return -worst;
    }
}
