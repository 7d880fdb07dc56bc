namespace ElsaLor.Options;

/// <summary>
/// A <b>credit vertical</b>: short one strike, long another strike of the same right, same expiry, with
/// <see cref="Credit"/> the net premium <i>received</i>.
/// </summary>
/// <remarks>
/// <para>For a put the <b>short is the higher strike</b> and the long protects below it, and
/// <see cref="WingWidth"/> is <c>Short.Strike − Long.Strike</c>. For a call it is <c>Long.Strike − Short.Strike</c>.
/// <see cref="Credit"/> is <c>Short.Bid − Long.Ask</c>, the natural price of a vertical.</para></remarks>
public sealed record VerticalSpread(OptionQuote Short, OptionQuote Long, decimal Credit, decimal WingWidth)
{
    /// <summary>
    /// Both legs share the right and expiry by construction, so the short leg's values stand for
    /// the spread.
    /// </summary>
    public Right Right => Short.Right;
    public DateOnly Expiry => Short.Expiry;

    /// <summary>The short leg's delta without its sign, so one ordering serves both rights.</summary>
    public double AbsShortDelta => Math.Abs(Short.Delta);
}

/// <summary>
/// Pairs same-expiry, same-right option quotes into credit verticals.
/// </summary>
public static class VerticalFinder
{
    /// <summary>
    /// Every vertical inside <paramref name="maxWingWidth"/>: within an expiry and right, each quote with a
    /// <b>Bid</b> as the short leg, paired with each other quote of the <b>same right</b> whose width from it is
    /// positive and within the limit and whose <b>Ask</b> is positive. <c>Credit = Short.Bid − Long.Ask</c> is kept
    /// only when it is at least <paramref name="minPremium"/>. The result is ordered by expiry, right, short strike
    /// and width.
    /// </summary>
public static IReadOnlyList<VerticalSpread> Find(
    IEnumerable<OptionQuote> candidates, decimal minPremium, decimal maxWingWidth)
{
    ArgumentNullException.ThrowIfNull(candidates);
    // Zero would admit no pair, since TryPair requires a positive width.
    if (maxWingWidth <= 0m) throw new ArgumentOutOfRangeException(nameof(maxWingWidth), maxWingWidth,
        "maxWingWidth must be positive.");
    // Zero is allowed and keeps every pair with a non-negative credit. A negative floor would
    // admit debit pairs.
    if (minPremium < 0m) throw new ArgumentOutOfRangeException(nameof(minPremium), minPremium,
        "minPremium must be non-negative; this finder returns credit verticals only.");

    var found = new List<VerticalSpread>();
    // A quote with no other quote in its group yields nothing.
    foreach (var byKey in candidates.GroupBy(q => (q.Expiry, q.Right)))
    {
        // Only quotes of one expiry and right pair with each other.
        AddGroupVerticals(byKey.ToList(), byKey.Key.Right == Right.Put, minPremium, maxWingWidth, found);
    }

    // OrderBy is stable, so pairs that tie on every key keep the order in which they were found.
    return found
        .OrderBy(s => s.Expiry)
        .ThenBy(s => s.Right)
        .ThenBy(s => s.Short.Strike)
        .ThenBy(s => s.WingWidth)
        .ToList();
}

/// <summary>Enumerates every orientable vertical whose wing width is at most <paramref name="maxWingWidth"/>
/// within one expiry-and-right group, keeping those with <c>Short.Bid − Long.Ask ≥ minPremium</c>.</summary>
private static void AddGroupVerticals(
    IReadOnlyList<OptionQuote> legs, bool isPut, decimal minPremium, decimal maxWingWidth, List<VerticalSpread> found)
{
    foreach (var shortQ in legs)
    {
        // A quote without a bid cannot be the short leg, but it can still be the long leg of
        // another pair.
        if (shortQ.Bid is not { } shortBid) continue;

        // This includes shortQ itself, which TryPair rejects because its width is zero.
        foreach (var longQ in legs)
        {
            var vertical = TryPair(shortQ, shortBid, longQ, isPut, minPremium, maxWingWidth);
            if (vertical is not null) found.Add(vertical);
        }
    }
}

/// <summary>The vertical <paramref name="shortQ"/> and <paramref name="longQ"/> form, or <c>null</c> when they are
/// inverted or the same strike, too wide, without a positive ask on the long leg, or too thin to be worth taking.</summary>
private static VerticalSpread? TryPair(
    OptionQuote shortQ, decimal shortBid, OptionQuote longQ, bool isPut, decimal minPremium, decimal maxWingWidth)
{
    // A put sells the higher strike and a call the lower one, so the width is positive only in that orientation.
    var width = isPut ? shortQ.Strike - longQ.Strike : longQ.Strike - shortQ.Strike;
    // A zero width rejects a quote paired with itself or with another quote at the same strike.
    // For a put, 4500 short over 4490 long gives a width of 10.
    if (width <= 0m || width > maxWingWidth) return null;
    // A long leg with a missing or non-positive ask never forms a vertical.
    if (longQ.Ask is not { } longAsk || longAsk <= 0m) return null;

    // The short leg is sold at its bid and the long leg bought at its ask.
    var credit = shortBid - longAsk;
    // For example, a short bid of 2.10 and a long ask of 0.85 give a credit of 1.25, kept when
    // minPremium is at most 1.25.
    if (credit < minPremium) return null;

    return new VerticalSpread(shortQ, longQ, credit, width);
}
}
