using ElsaLor.Core.Instruments;

namespace ElsaLor.Options;

/// <summary>
/// A correction to the strikes a cache records for one root: from the ex-date on, the raw strike
/// is reduced by a fixed amount to give the listed strike. The source names where the correction
/// comes from.
///
/// <para>It does not fix the underlying dataset, does not certify that the correction is right,
/// and fetches nothing: the caller supplies it.</para>
/// </summary>
/// <param name="Root">The root the correction applies to.</param>
/// <param name="ExDate">The first expiry the correction applies to.</param>
/// <param name="StrikeReduction">Subtracted from the raw strike to recover the listed strike.</param>
/// <param name="Source">A stable provenance string locating the correction, such as a memo id.</param>
public sealed record OccStrikeAdjustment(
    Root Root,
    DateOnly ExDate,
    decimal StrikeReduction,
    string Source)
{
    /// <summary>
    /// True when this entry applies to a contract: same root, and an expiry on or after
    /// <see cref="ExDate"/>.
    /// </summary>
    public bool Covers(OptionContract contract) => contract.Root == Root && contract.Expiry >= ExDate;

    /// <summary>The listed strike, to cents, for the raw strike the cache has for a contract this covers.</summary>
    public decimal AdjustedStrike(decimal strike) => Math.Round(strike - StrikeReduction, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// True when <paramref name="strike"/> is what this adjustment produces: shifted back up and
    /// rounded to <paramref name="strikeTick"/> it gives a cache strike, and adjusting that cache
    /// strike gives <paramref name="strike"/> again.
    /// </summary>
    public bool Produced(decimal strike, decimal strikeTick)
    {
        // Reverses the reduction and snaps to the strike tick; with a reduction of 0.33 and tick
        // 0.5, a listed 99.67 maps back to cache 100.00, which adjusts to 99.67 again, so it was
        // produced.
        var cacheStrike = Math.Round((strike + StrikeReduction) / strikeTick, MidpointRounding.AwayFromZero)
            * strikeTick;

        // The round trip must match exactly; a strike the reduction cannot produce snaps to a tick
        // that adjusts to something else.
        return AdjustedStrike(cacheStrike) == strike;
    }
}
