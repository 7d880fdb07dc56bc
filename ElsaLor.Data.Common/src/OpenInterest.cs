using ElsaLor.Core.MarketData;
using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>One open-interest row, as every during-run cross-check reads it.</summary>
public readonly record struct OpenInterestRow(
    DateOnly Expiry,
    decimal Strike,
    Right Right,
    long OpenInterest);

/// <summary>
/// One root's open interest for one day, indexed the way the during-run cross-checks read it: by
/// contract.
/// </summary>
public sealed class OpenInterestDay
{
    // Every strike of every expiry and right in one dictionary - a contract's interest is one lookup.
    private readonly Dictionary<(DateOnly Expiry, decimal Strike, Right Right), long> _figures;
    /// <summary>
    /// Kept apart from the figures so that "expiry absent" (null) can be told from "strike absent"
    /// (zero).
    /// </summary>
    private readonly HashSet<DateOnly> _expiries;

    /// <summary>
    /// Private: only From and Failed build instances.
    /// </summary>
    private OpenInterestDay(Root root, DateOnly date, bool loaded,
        Dictionary<(DateOnly Expiry, decimal Strike, Right Right), long> figures, HashSet<DateOnly> expiries)
    {
        Root = root;
        Date = date;
        Loaded = loaded;
        _figures = figures;
        _expiries = expiries;
    }

    /// <summary>The report's root.</summary>
    public Root Root { get; }

    /// <summary>The day the report describes.</summary>
    public DateOnly Date { get; }

    /// <summary>Whether the report was read. A failed report has no figures to hold; <see cref="For"/> reports none.</summary>
    public bool Loaded { get; }

    /// <summary>
    /// The report's rows indexed for the cross-check.
    /// </summary>
    /// <remarks>
    /// A duplicated contract keeps its last figure.
    /// </remarks>
    public static OpenInterestDay From(Root root, DateOnly date, IEnumerable<OpenInterestRow> rows)
    {
        var figures = new Dictionary<(DateOnly, decimal, Right), long>();
        var expiries = new HashSet<DateOnly>();
        foreach (var row in rows)
        {
            // Assigned through the indexer, not Add, so a duplicated contract replaces the earlier
            // figure instead of throwing.
            figures[(row.Expiry, row.Strike, row.Right)] = row.OpenInterest;
            // The expiry is recorded even when its interest is zero, so it still counts as
            // carried.
            expiries.Add(row.Expiry);
        }

        return new OpenInterestDay(root, date, loaded: true, figures, expiries);
    }

    /// <summary>The report that would not load.</summary>
    public static OpenInterestDay Failed(Root root, DateOnly date) =>
        new(root, date, loaded: false, new Dictionary<(DateOnly, decimal, Right), long>(), []);

    /// <summary>
    /// Whether the report carries this expiry at all.
    /// </summary>
    public bool HasExpiry(DateOnly expiry) => _expiries.Contains(expiry);

    /// <summary>
    /// This contract's open interest on this day - what every cross-check compares - or null where
    /// the report carries nothing to compare against: the report did not load, or it holds no rows
    /// for this expiry at all.
    /// A strike the report carries no row for is zero.
    /// </summary>
    public long? For(DateOnly expiry, decimal strike, Right right)
    {
        // A failed day has no expiries, so this one check also returns null for an unloaded
        // report.
        if (!_expiries.Contains(expiry))
        {
            return null;
        }

        // Example: a report holding only expiry E, strike 100 call. For(E, 105, Call) is 0, and
        // For on any other expiry is null.
        return _figures.TryGetValue((expiry, strike, right), out var figure) ? figure : 0;
    }
}
