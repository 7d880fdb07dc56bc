namespace ElsaLor.Options.Margin;

/// <summary>
/// The short call/put combination: the uncovered short call and put margins are each sorted in
/// decreasing order and matched one contract at a time (equal counts consumed
/// simultaneously), each pair margined at <c>the larger of the two requirements + the other
/// leg's market value per contract</c>, and the unmatched excess margined at its own requirements.
/// </summary>
public static class ShortCombination
{
    /// <summary>A per-contract uncovered requirement, the leg's per-contract market value, and its contract count.</summary>
    /// <param name="Uncovered">One contract's uncovered margin (e.g. per <see cref="UncoveredRequirement.ForOneContract"/>).</param>
    /// <param name="MarketValue">Per-CONTRACT market value of the same leg (mark × multiplier).</param>
    /// <param name="Contracts">Contracts of this leg.</param>
    public readonly record struct Leg(decimal Uncovered, decimal MarketValue, int Contracts);

    /// <summary>The combined requirement for a call side's legs and a put side's legs.</summary>
    public static decimal Requirement(IReadOnlyList<Leg> calls, IReadOnlyList<Leg> puts)
    {
        ArgumentNullException.ThrowIfNull(calls);
        ArgumentNullException.ThrowIfNull(puts);

        // Both sides are sorted by descending requirement, so the costliest calls are paired with
        // the costliest puts first.
        var c = calls.Where(l => l.Contracts > 0).OrderByDescending(l => l.Uncovered).ToArray();
        var p = puts.Where(l => l.Contracts > 0).OrderByDescending(l => l.Uncovered).ToArray();

        // Working copies of the counts are decremented as pairs are used up, which leaves the leg
        // records untouched.
        var ci = c.Select(l => l.Contracts).ToArray();
        var pi = p.Select(l => l.Contracts).ToArray();

        decimal total = 0m;
        int i = 0, j = 0;
        while (i < c.Length && j < p.Length)
        {
            var pairs = Math.Min(ci[i], pi[j]);
            // Example: a call needing 800 with value 200, paired with a put needing 600 with value
            // 150, charges 800 + 150 = 950 per pair.
            var bigger = c[i].Uncovered >= p[j].Uncovered
                ? c[i].Uncovered + p[j].MarketValue
                : p[j].Uncovered + c[i].MarketValue;
            total += bigger * pairs;
            ci[i] -= pairs;
            pi[j] -= pairs;
            // Both indices can advance in one pass when counts are equal, so equal counts are
            // consumed together.
            if (ci[i] == 0) i++;
            if (pi[j] == 0) j++;
        }
        // Only one side can have unmatched contracts left, and they are charged at their full
        // uncovered requirement.
        while (i < c.Length)
        {
            total += c[i].Uncovered * ci[i];
            i++;
        }
        while (j < p.Length)
        {
            total += p[j].Uncovered * pi[j];
            j++;
        }

        return total;
    }
}
