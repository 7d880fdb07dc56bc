using ElsaLor.Data.Common.Rows;
using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>
/// symbol_id to contract, built from the catalog rows.
/// </summary>
public sealed class SymbolCatalog
{
    private readonly DateOnly[] _expiries; // the distinct expiry dates in the catalog, ascending
    private readonly int[][] _positionsByExpiry; // Contracts offsets, by expiry, ascending strike
    private readonly Dictionary<Root, DateOnly[]> _expiriesByRoot; // one option root's expiries, ascending
    private readonly Dictionary<OptionContract, int> _contractToId = new();
    private readonly Dictionary<int, SymbolType> _typeById = new();
    private readonly Dictionary<int, OptionContract> _idToContract = new();
    private readonly Dictionary<(Root, DateOnly), List<OptionContract>> _byRootExpiry = new();

    public SymbolCatalog(IReadOnlyList<SymbolRow> rows, OptionUnderlying underlying)
    {
        // Exactly one index row is allowed: a second one throws here, and having none throws after
        // the loop.
        int? index = null;
        var contracts = new List<OptionContract>();
        foreach (var row in rows)
        {
            // Every id gets a type, the index included, so TypeOf answers for the index too.
            _typeById[row.Id] = row.Type;
            if (row.Type == SymbolType.Index)
            {
                if (index is not null) throw new InvalidOperationException($"Duplicate index symbol: ids {index} and {row.Id}. Expected exactly one.");
                index = row.Id;
                continue;
            }

            if (row.ExpirationDate is not { } expiry || row.Right is not { } right || row.Strike is not { } strike)
                throw new InvalidOperationException($"Option symbol {row.Id} ('{row.Name}') is missing expiration/right/strike.");

            // The root is the name minus its last 15 characters, the OCC date, right and strike. A
            // shorter name throws.
            var root = OccRoot.ParseRoot(row.Name[..^15]);
            var contract = new OptionContract(root, expiry, StrikeOf(root, expiry, strike, underlying.StrikeTick), right, underlying.OptionMultiplier);
            // Two ids for the same contract throw rather than letting one shadow the other.
            if (!_contractToId.TryAdd(contract, row.Id))
                throw new InvalidOperationException($"Duplicate option symbol for {contract.Symbol}: ids {_contractToId[contract]} and {row.Id}.");
            _idToContract[row.Id] = contract;
            contracts.Add(contract);
        }

        if (index is not { } indexId) throw new InvalidOperationException("No index symbol found in the catalog.");
        IndexSymbolId = indexId;
        Contracts = contracts;
        _expiries = contracts.Select(c => c.Expiry).Distinct().Order().ToArray();
        var positionByExpiry = new Dictionary<DateOnly, int>(_expiries.Length);
        for (var i = 0; i < _expiries.Length; i++) positionByExpiry[_expiries[i]] = i;
        var byExpiryMut = _expiries.Select(_ => new List<int>()).ToArray();
        for (var i = 0; i < contracts.Count; i++) // Contracts is the catalog, in its own ascending-strike order
        {
            var c = contracts[i];
            // Offsets are stored instead of contracts so that a range spanning several expiries
            // can be merged back into catalog order.
            byExpiryMut[positionByExpiryGet(c.Expiry)].Add(i);
            var key = (c.Root, c.Expiry);
            if (!_byRootExpiry.TryGetValue(key, out var bucket)) _byRootExpiry[key] = bucket = [];
            bucket.Add(c);
        }
        _positionsByExpiry = byExpiryMut.Select(p => p.ToArray()).ToArray();
        _expiriesByRoot = _byRootExpiry.Keys.GroupBy(k => k.Item1)
            .ToDictionary(g => g.Key, g => g.Select(k => k.Item2).Order().ToArray());
        int positionByExpiryGet(DateOnly e) => positionByExpiry[e];
    }

    private static decimal StrikeOf(Root root, DateOnly expiry, double strike, decimal strikeTick)
    {
        // Rounds to four places with ties to even, so 2.00005 becomes 2.0000 before the
        // adjusted-strike lookup compares it.
        var exact = Math.Round((decimal)strike, 4, MidpointRounding.ToEven);
        // A known adjusted strike keeps its exact value; any other strike is converted by the strike tick.
        return OccStrikeAdjustments.Known.IsAdjustedStrike(root, expiry, exact, strikeTick)
            ? exact
            : PriceConversion.StrikeToDecimal(strike, strikeTick);
    }

    public int IndexSymbolId { get; }
    public IReadOnlyList<OptionContract> Contracts { get; }
    public IReadOnlyDictionary<OptionContract, int> ContractToId => _contractToId;

    /// <summary>
    /// Throws for an id the catalog never named, unlike IdToContractOrNull.
    /// </summary>
    public SymbolType TypeOf(int symbolId) =>
        _typeById.TryGetValue(symbolId, out var t) ? t : throw new KeyNotFoundException($"Unknown symbol_id {symbolId}.");

    /// <summary>The option contract of a symbol id; null for the index and for an id the catalog never named.</summary>
    public OptionContract? IdToContractOrNull(int symbolId) =>
        _idToContract.TryGetValue(symbolId, out var contract) ? contract : null;

    /// <summary>The contracts expiring on <paramref name="from"/> through <paramref name="to"/>, ascending strike.</summary>
    public IReadOnlyList<OptionContract> ContractsExpiringBetween(DateOnly from, DateOnly to)
    {
        var first = FirstExpiryAtOrAfter(_expiries, from);
        // End is exclusive: it is the first expiry after to. MaxValue is taken whole because
        // AddDays(1) on it would throw.
        var end = to == DateOnly.MaxValue ? _expiries.Length : FirstExpiryAtOrAfter(_expiries, to.AddDays(1));
        // This also covers from later than to, and a range that holds no expiry.
        if (first >= end) return [];
        var count = 0;
        for (var i = first; i < end; i++) count += _positionsByExpiry[i].Length;
        var positions = new int[count];
        var w = 0;
        for (var i = first; i < end; i++)
        {
            _positionsByExpiry[i].CopyTo(positions, w);
            w += _positionsByExpiry[i].Length;
        }
        // For example, expiry 0 holding offsets [0, 2] and expiry 1 holding [1, 3] sort to [0, 1,
        // 2, 3].
        if (end - first > 1) Array.Sort(positions); // ascending Contracts offsets: ascending strike within one root
        var result = new OptionContract[count];
        for (var i = 0; i < count; i++) result[i] = Contracts[positions[i]];
        return result;
    }

    /// <summary>Every contract of one root and one expiry, ascending strike, empty when the catalog has none.</summary>
    public IReadOnlyList<OptionContract> ContractsOf(Root root, DateOnly expiry) =>
        _byRootExpiry.TryGetValue((root, expiry), out var c) ? c : new List<OptionContract>();

    /// <summary>One root's nearest expiry on or after <paramref name="day"/>; null when none is on the catalog.</summary>
    public DateOnly? NearestExpiryOnOrAfter(Root root, DateOnly day) =>
        _expiriesByRoot.TryGetValue(root, out var exp) && FirstExpiryAtOrAfter(exp, day) is var i && i < exp.Length
            ? exp[i] : null;

    private static int FirstExpiryAtOrAfter(DateOnly[] ascending, DateOnly day)
    {
        // Array.BinarySearch signals a miss by the bitwise complement of the insertion point, so this
        // returns the insertion point itself: the first expiry at or after day, or ascending.Length.
        var at = Array.BinarySearch(ascending, day);
        // For example, expiries [5th, 12th] and the 8th give ~(-2) = 1, the 12th. A day past every
        // expiry gives 2.
        return at < 0 ? ~at : at;
    }
}
