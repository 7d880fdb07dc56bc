using System.Globalization;
using System.Runtime.CompilerServices;

namespace ElsaLor.Data.ExtendedFeed;

/// <summary>
/// Value equality over all six properties makes two keys for the same download compare and hash
/// equal.
/// </summary>
public readonly record struct CacheKey
{
    // Both are set or both are not: a strike without a right (or the reverse) would select a
    // two-contract file on disk yet take the whole-expiry path in the request, writing a one-
    // contract body under a key every other specific-strike read would then find.
    public CacheKey(string symbol, DateOnly expiration, DateOnly date, string interval,
                    int? strikeMilli = null, char? right = null)
    {
        if (strikeMilli is null != right is null)
            throw new ArgumentException(
                "A CacheKey's strike and right are all-or-nothing: a strike without a right names two " +
                "contracts and a right without a strike names hundreds, and either would take the " +
                $"whole-expiry path and store a filtered body under an unfiltered key. Got strike={strikeMilli?.ToString(CultureInfo.InvariantCulture) ?? "(none)"}, right={right?.ToString() ?? "(none)"}.",
                nameof(strikeMilli));
        Symbol = symbol;
        Expiration = expiration;
        Date = date;
        Interval = interval;
        StrikeMilli = strikeMilli;
        Right = right;
    }

    public string Symbol { get; }
    public DateOnly Expiration { get; }
    public DateOnly Date { get; }
    public string Interval { get; }
    public int? StrikeMilli { get; }
    public char? Right { get; }

    /// <summary>The path from the cache root to this key's file.</summary>
    public string ToRelativePath()
    {
        // Invariant culture keeps file names the same whatever the process culture is, so a file
        // written under one culture is found again under another.
        var file = Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A contract key appends strike in thousandths and right, so 450000 with 'C' gives
        // "<date>--450000C", beside the whole-expiry file.
        if (StrikeMilli is { } strike && Right is { } right)
            file = $"{file}--{strike}{right}";
        return Path.Combine(Symbol, Interval,
            Expiration.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), file);
    }
}
