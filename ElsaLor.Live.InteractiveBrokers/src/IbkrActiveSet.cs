using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>The per-session inputs an active-set resolution needs beyond its fixed state: 
/// where the market stands now, what day counts as today, and the most lines the operator will hold open.</summary>
public sealed record ActiveSetContext(decimal Spot, DateOnly Today, int MaxLines);

/// <summary>The band the broker holds this session: every contract it owes market data on, and the part of
/// that band the line limit cut off. Pinned and ad-hoc lines are nothing like round numbers — they are the
/// setups the session is working, and they keep their lines before the band is allowed to ask for any.</summary>
/// <param name="Contracts">The contracts to request market data on: pins first, then ad-hoc, band last.</param>
/// <param name="TrimmedBand">The band contracts the line limit cut off, in band order.</param>
/// <param name="AdHocCapped">True when the ad-hoc entries outgrew the room the pins left and the
/// farthest-from-spot of them were dropped.</param>
public sealed record ActiveSet(
    IReadOnlyList<OptionContract> Contracts,
    IReadOnlyList<OptionContract> TrimmedBand,
    bool AdHocCapped)
{
    /// <summary>True when the line limit cut the band — the round numbers have a horizon at these settings.</summary>
    public bool Capped => TrimmedBand.Count > 0;
}

/// <summary>
/// Resolves the set of contracts the broker is asked to stream. Contracts no venue lists, or that the caller
/// excludes, are dropped; the rest — pins, ad-hoc entries and the band — are fitted together under the line limit.
/// </summary>
/// <remarks>
/// The order sets the priority:
/// <list type="bullet">
/// <item>Pins first — they are never trimmed.</item>
/// <item>Ad-hoc entries next, as far as the line limit still has room after the pins.</item>
/// <item>Within ad-hoc, nearest the money first, so when the room overflows the farthest-from-spot go before the close ones.</item>
/// <item>Within the band, contracts on the money side of the band's right filter come first, then nearest the money,
/// so the cut at the line limit falls past the close ones rather than at an arbitrary end of the sweep.</item>
/// </list>
/// Pins that no venue lists at all are held out of the set entirely, so a dead one frees its place for the live
/// ones around it.
/// </remarks>
public static class IbkrActiveSet
{
    /// <summary>
    /// Resolves the broker's band, held in check by its line limit. The result is the contracts
    /// to request market data on, in request order — pins first, then the ad-hoc entries, then the round-
    /// number band with whatever room is still left; the ad-hoc entries nearest the money first.
    /// </summary>
    /// <remarks>
    /// A null band contributes nothing. The band is resolved against the catalog's contracts, the session's
    /// spot and today, and the pins' expiries.
    /// </remarks>
    /// <param name="catalog">What the venues listing the underlying provide, in this session.</param>
    /// <param name="band">The round-number hand, or null when this session runs none.</param>
    /// <param name="pins">The operator's standing pins.</param>
    /// <param name="adHoc">The ad-hoc entries; their input order does not matter.</param>
    /// <param name="context">The session's spot, the day counted as today, and the line limit.</param>
    /// <param name="excluded">Contracts to keep off the set even where a venue lists them.</param>
    public static ActiveSet Resolve(
        IbkrSymbolCatalog catalog,
        OptionSelector? band,
        IEnumerable<OptionContract> pins,
        IEnumerable<OptionContract> adHoc,
        ActiveSetContext context,
        IReadOnlySet<OptionContract>? excluded = null)
    {
        // The context is checked before anything is read from it. The other arguments are used
        // without a check.
        ArgumentNullException.ThrowIfNull(context);
        var (spot, today, maxLines) = context;
        // ToHashSet builds a new set, so removing excluded contracts below leaves the catalog's
        // own keys untouched.
        var listed = catalog.Refs.Keys.ToHashSet();
        // Excluded contracts count as unlisted for this resolution.
        if (excluded is { Count: > 0 })
            listed.ExceptWith(excluded);
        // Pins are kept only where still listed, so a dead or excluded pin takes no line. The set
        // also collapses duplicate pins, so each one counts once against the limit.
        var pinSet = new HashSet<OptionContract>(pins.Where(listed.Contains));
        // Ad-hoc entries get the same filtering, and their duplicates collapse before ordering.
        var adHocSet = new HashSet<OptionContract>(adHoc.Where(listed.Contains));
        // A contract that is both pinned and ad-hoc stays a pin only. It is neither requested
        // twice nor charged twice against the limit.
        adHocSet.ExceptWith(pinSet);

        // Distance from spot decides the order. The other keys only break ties, so the cut falls
        // in the same place every run. With spot 100, strikes 95 and 105 tie at 5; the earlier
        // expiry goes first, then the lower strike.
        var adHocOrdered = adHocSet
            .OrderBy(c => Math.Abs(c.Strike - spot)).ThenBy(c => c.Expiry).ThenBy(c => c.Strike)
            .ThenBy(c => c.Right).ThenBy(c => c.Root)
            .ToList();

        // The band is never given back a pin or an ad-hoc contract here, so no line is requested
        // twice. False sorts before true, so contracts on the money side lead. With no right
        // filter every key is false, and distance alone orders the band.
        var bandOrdered = (band?.Resolve(catalog.Contracts, spot, today, pinSet.Select(c => c.Expiry).ToHashSet()) ?? Enumerable.Empty<OptionContract>())
            .Where(listed.Contains)
            .Where(c => !pinSet.Contains(c) && !adHocSet.Contains(c))
            .OrderBy(c => band?.RightFilter is { } right && !OnMoneySide(c.Strike, right, spot))
            .ThenBy(c => Math.Abs(c.Strike - spot)).ThenBy(c => c.Expiry).ThenBy(c => c.Strike)
            .ThenBy(c => c.Right).ThenBy(c => c.Root)
            .ToList();

        // Pins come first and are never trimmed; then ad-hoc, then the band gets whatever is left.
        var room = Math.Max(0, maxLines - pinSet.Count);
        // Room is clamped at 0, so pins beyond the limit are all still kept while ad-hoc and band
        // get nothing. With a limit of 10, 4 pins, 8 ad-hoc and 20 band: room is 6, 6 ad-hoc are
        // taken, AdHocCapped is true, and all 20 band contracts land in TrimmedBand.
        var adHocTaken = Math.Min(room, adHocOrdered.Count);
        // AdHocTaken never exceeds room, so this is never negative.
        var bandTaken = Math.Min(room - adHocTaken, bandOrdered.Count);
        // Only band contracts are reported as trimmed. Dropped ad-hoc entries show only through
        // AdHocCapped.
        return new ActiveSet(
            [.. pinSet, .. adHocOrdered.Take(adHocTaken), .. bandOrdered.Take(bandTaken)],
            bandOrdered.Skip(bandTaken).ToList(),
            AdHocCapped: adHocTaken < adHocOrdered.Count);
    }

    /// <summary>True where a contract of the given right sits on or through <paramref name="spot"/> — out of
    /// the money, or at it: calls at or above spot, puts at or below. Contracts off that side sort after the rest of the band.</summary>
    private static bool OnMoneySide(decimal strike, Right right, decimal spot) =>
        right == Right.Call ? strike >= spot : strike <= spot;
}
