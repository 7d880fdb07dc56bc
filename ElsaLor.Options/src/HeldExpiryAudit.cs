using System.Globalization;

namespace ElsaLor.Options;

/// <summary>
/// Keeps track of strike lookups that searched an expiry where only the contracts held are
/// streamed, and says so: once on the first such lookup, and once more at the run's end when
/// there were several.
///
/// <para>Where an expiry is outside the band's DTE window the band streams no other strike of
/// it, so a lookup there can only find one of the held legs or nothing at all.</para>
/// </summary>
public sealed class HeldExpiryAudit
{
    private readonly Action<string> _warn;
    /// <summary>
    /// Starts empty, so nothing counts as held-only until SetHeldOnly is called; each call replaces
    /// the set rather than adding to it.
    /// </summary>
    private HashSet<(DateOnly Expiry, Right Right)> _heldOnly = [];
    private string? _first;

    public HeldExpiryAudit(Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(warn);
        _warn = warn;
    }

    /// <summary>Lookups in this run that were answered from the contracts the book holds alone,
    /// because the band does not stream the expiry being asked about.</summary>
    public int Count { get; private set; }

    /// <summary>
    /// Said once at the run's edge: a run with fewer than two such lookups earns no line here,
    /// since the first lookup was already reported when it happened.
    /// </summary>
    public void ReportRunEnd()
    {
        // With one lookup, its own warning already said everything, so the summary would just
        // repeat it.
        if (Count < 2) return;

        _warn($"{Count} lookups in this run searched an expiry where only the contracts you hold " +
              $"stream, and answered from those alone. The first: {_first}.");
    }

    /// <summary>
    /// The expiry-right pairs for which the streamed universe holds nothing but the held
    /// contracts. Until this is set, no pair counts as held-only.
    /// </summary>
    public void SetHeldOnly(IEnumerable<(DateOnly Expiry, Right Right)> pairs)
        => _heldOnly = pairs.ToHashSet();

    internal bool IsHeldOnly(DateOnly expiry, Right right)
        => _heldOnly.Contains((expiry, right));

    internal void Record(string lookup, DateOnly expiry, OptionQuote? found)
    {
        // Counted on every lookup, including the ones that say nothing, so the end-of-run total is
        // complete.
        Count++;

        var expiryText = expiry.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var what = found is null
            ? "found nothing"
            : "found strike " + found.Strike.ToString("0.##", CultureInfo.InvariantCulture);

        // Only the first lookup's description is kept, for the end-of-run summary.
        _first ??= $"{lookup} in expiry {expiryText} {what}";

        // The detail is per run and every later lookup repeats it, so it is said once rather
        // than per bar.
        if (Count > 1) return;

        _warn(
            $"{lookup} in expiry {expiryText} {what}, searching only the contracts you hold: the band " +
            "streams no other strike of that right in that expiry, most often because the expiry is " +
            "outside the band's DTE window. There, every strike a roll, re-centre, adjustment or new " +
            "wing looks up is either one of your own legs or not found at all. Lower the floor of your " +
            "universe's DteBetween to the lowest DTE at which you still choose new strikes in an expiry you hold.");
    }
}
