using System.Globalization;

namespace ElsaLor.Options;

/// <summary>Reports, once per run, that a lookup found less than its filter's strikes because the account
/// cannot stream the whole declared band.</summary>
public sealed class TrimmedBandAudit
{
    private readonly Action<string> _warn;

    // Reference-swapped together, so a task handed a new snapshot cannot see the count of the old one.
    private sealed record Trim(HashSet<(DateOnly Expiry, decimal Strike, Right Right)> Contracts, int LineBudget);

    /// <summary>
    /// This stays empty until the first SetTrimmed. Until then nothing reads as trimmed, and a
    /// warning would state a cap of 0.
    /// </summary>
    private Trim _trim = new([], 0);
    /// <summary>
    /// This holds only the first miss's text, so the run-end report names the earliest one.
    /// </summary>
    private string? _first;

    /// <summary>Creates an audit that reports through <paramref name="warn"/>.</summary>
    public TrimmedBandAudit(Action<string> warn)
    {
        ArgumentNullException.ThrowIfNull(warn);
        _warn = warn;
    }

    /// <summary>How many lookups this run asked for a strike its band covered but the account could not stream.</summary>
    public int Count { get; private set; }

    /// <summary>Names the strikes the band declared but this snapshot did not stream, for the miss that finds one
    /// of them—so the loss is reported by what was lost, not only implied.</summary>
    /// <param name="dropped">The band's contracts the snapshot did not stream.</param>
    /// <param name="lineBudget">The account's market data line cap.</param>
    public void SetTrimmed(IEnumerable<OptionContract> dropped, int lineBudget)
    {
        // ToHashSet collapses contracts that repeat in dropped.
        ArgumentNullException.ThrowIfNull(dropped);

        // Replaced as one unit, so the strikes and the budget they belong to swap together rather than be
        // written as two steps.
        var droppedContracts = dropped.Select(c => (c.Expiry, c.Strike, c.Right)).ToHashSet();

        // One write publishes the strikes and their budget together. A reader on another thread
        // sees the old pair or the new one, never a mix.
        Volatile.Write(ref _trim, new(droppedContracts, lineBudget));
    }

    /// <summary>Whether the declared band gave up this strike to the account's cap.</summary>
    /// <remarks><paramref name="expiry"/> is the lookup's, or <c>null</c> to match the strike and right at any
    /// expiry.</remarks>
    internal bool IsTrimmed(decimal strike, Right right, DateOnly? expiry)
    {
        // The snapshot is read once, so the whole check runs against one set even if SetTrimmed
        // swaps it mid-call.
        var contracts = Volatile.Read(ref _trim).Contracts;
        // With an expiry this is a hash lookup. Without one it scans every expiry for the strike
        // and right.
        return expiry is { } e
            ? contracts.Contains((e, strike, right))
            : contracts.Any(c => c.Strike == strike && c.Right == right);
    }

    /// <summary>Whether a strike of this right and expiry was trimmed beyond <paramref name="edge"/>.</summary>
    /// <param name="edge">The strike to compare the trimmed strikes against.</param>
    /// <param name="below"><c>true</c> to look for trimmed strikes below <paramref name="edge"/>, <c>false</c> for
    /// those above it.</param>
    internal bool IsTrimmedPast(decimal edge, Right right, DateOnly expiry, bool below) =>
        Volatile.Read(ref _trim).Contracts
            .Any(c => c.Expiry == expiry && c.Right == right
                   && (below ? c.Strike < edge : c.Strike > edge));

    /// <summary>Count a miss the broker declined to stream, and warn once.</summary>
    /// <remarks><paramref name="expiry"/> is the lookup's own expiry, or <c>null</c> when the lookup has none.</remarks>
    internal void Record(string lookup, DateOnly? expiry, OptionQuote? found)
    {
        // Every miss is counted, including the one that warns.
        Count++;

        // The date is formatted invariantly so the text reads the same under any host culture.
        var where = expiry is { } e ? $" in expiry {e.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}" : "";
        var what = found is null ? "found nothing" : $"found strike {Strike(found.Strike)}";
        // ??= keeps the first miss's text for ReportRunEnd. Later misses do not overwrite it.
        _first ??= $"{lookup}{where} {what}";

        // Count is 1 only on the first call, so this instance warns here once.
        if (Count > 1) return; // the first miss is the warning; the run's end totals the rest

        // The cap comes from the latest SetTrimmed at the moment of warning, which is 0 if
        // SetTrimmed was never called.
        var cap = Volatile.Read(ref _trim).LineBudget;
        _warn(
            $"{lookup}{where} {what}. The band covers more strikes than streamed: this account's " +
            $"market data lines carry {cap} contracts, so the band was trimmed to fit and what this " +
            "lookup wanted was left out. The trim keeps the strikes nearest spot, and a puts-only or calls-only " +
            "band its out-of-the-money side first. A backtest has no such limit, so a strategy can trade there " +
            "and find nothing here. Raise the account's market data lines (each Quote Booster pack adds 100; " +
            "enter the new total on the broker account), or declare a smaller band: fewer expiries, fewer strikes " +
            "per side, or only the right the strategy trades.");
    }

    /// <summary>When the run had more than one miss, warns once with the total and the first miss.</summary>
    public void ReportRunEnd()
    {
        // A single miss already warned in Record, so only two or more get a total.
        if (Count < 2) return;

        _warn(
            $"{Count} lookups in this run wanted a strike the band covers but this account's market " +
            $"data lines could not stream, and answered without it. The first: {_first}.");
    }

    // Invariant, with at most two decimals, the way strikes read everywhere else in this library.
    private static string Strike(decimal strike) => strike.ToString("0.##", CultureInfo.InvariantCulture);
}
