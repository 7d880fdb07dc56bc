/*
 * Holds a fixed catalog of option underlyings as immutable records and maps a run's roots, a
 * symbol or a single root to one of them. Each field is checked in an init accessor, so the
 * constructor and object-initializer syntax (which Xsp uses for its floor) go through the same
 * checks. Every lookup scans Known in declared order, and the first match wins. ForRoots explains
 * a failed match by throwing, while TryForRoots reports the same match as a bool.
 */
using System.Runtime.CompilerServices;
using ElsaLor.Contracts;
using ElsaLor.Core.Instruments;

namespace ElsaLor.Options;

// One underlying, the ONLY place a trading run learns what its options are.
//
// Everything the catalog needs to know about one underlying lives here: its roots, its
// multiplier, its tick size, its blown-out floor, how it settles. Adding the next underlying is a new
// member of Known and nothing else.
public sealed record OptionUnderlying
{
    /// <summary>
    /// Returns the floor of the first underlying that lists the root. For example, Root.XSP gives
    /// 5.00, and Root.SPXW gives 50.00 from Spx's default.
    /// </summary>
    public static decimal BlownOutWidthFloorFor(Root root)
    {
        foreach (OptionUnderlying candidate in Known)
            foreach (Root r in candidate.Roots)
                if (r == root)
                    return candidate.BlownOutWidthFloor;
        // A root no underlying claims gets the same 50.00 as the field default, so it is treated
        // like an underlying with no override.
        return 50.00m;
    }

    /// <summary>
    /// Every requested root must belong to one underlying. [SPX, SPXW] resolves to Spx, [SPX, RUT]
    /// is refused as spanning two underlyings, and any unclaimed root is refused as unknown, even
    /// when it is mixed with known ones.
    /// </summary>
    public static OptionUnderlying ForRoots(IReadOnlyCollection<Root> roots)
    {
        if (roots == null || roots.Count == 0)
            throw new ArgumentException("An option universe must name at least one root.", nameof(roots));

        // All over the request means repeated roots still match. A single root always resolves to
        // its owner.
        OptionUnderlying? owner =
            Known.FirstOrDefault(u => roots.All(r => u.Roots.Contains(r)));
        if (owner != null)
            return owner;

        // Distinguish the two ways to get here. A root nothing claims is a reference-data gap.
        string[] unknownRoots = roots.Where(r => !Known.Any(u => u.Roots.Contains(r)))
                                 .Select(r => r.Symbol).ToArray();
        // No unknown roots while no single owner was found means each root is claimed, but by
        // different underlyings.
        if (unknownRoots.Length == 0)
            throw new RunRefusedException("RootsSpanMultipleUnderlyings", $"Root(s) [{string.Join(", ", roots.Select(r => r.Symbol))}] span more than one " + "underlying, and a run trades exactly one. Name the roots of a single underlying.", nameof(roots));

        // Only the unclaimed roots are named, followed by every root that Known does claim.
        throw new RunRefusedException("RootHasNoKnownUnderlying", $"No underlying is known for root(s) [{string.Join(", ", unknownRoots)}]. " +
            $"Known roots: [{string.Join(", ", Known.SelectMany(u => u.Roots).Select(r => r.Symbol))}].", nameof(roots));
    }

    /// <summary>
    /// Matches the same way ForRoots does. A null, empty, unknown or multi-underlying request all
    /// give false.
    /// </summary>
    public static bool TryForRoots(IReadOnlyCollection<Root> roots, out OptionUnderlying underlying)
    {
        // Assigned first so every early return satisfies the out rule. On false it stays null
        // despite its non-nullable type, so callers must test the result before use.
        underlying = null!;
        if (roots == null || roots.Count == 0)
            return (false);
        OptionUnderlying? owner =
            Known.FirstOrDefault(u => roots.All(r => u.Roots.Contains(r)));
        if (owner == null)
            return (false);
        underlying = owner;
        return (true);
    }

    /// <summary>
    /// Comparison ignores case, so "spx" resolves to Spx. An unknown symbol throws
    /// ArgumentException rather than a run refusal.
    /// </summary>
    public static OptionUnderlying ForSymbol(string symbol)
        => Known.FirstOrDefault(u => string.Equals(u.Symbol, symbol, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"'{symbol}' is not a known underlying. Known: " +
                $"[{string.Join(", ", Known.Select(u => u.Symbol))}].", nameof(symbol));

    /// <summary>
    /// Assigns through the init accessors below, so each check runs here too. BlownOutWidthFloor is
    /// not a parameter and keeps its 50.00 default unless an object initializer sets it after this
    /// body.
    /// </summary>
    public OptionUnderlying(string Symbol, string CatalogExchange, string BrokerExchange, string Currency, decimal OptionMultiplier, decimal StrikeTick, IReadOnlyList<Root> Roots, ExerciseStyle Exercise, SettlementKind Settlement, UnderlyingAssetClass AssetClass)
    {
        this.Symbol = Symbol;
        this.CatalogExchange = CatalogExchange;
        this.BrokerExchange = BrokerExchange;
        this.Currency = Currency;
        this.OptionMultiplier = OptionMultiplier;
        this.StrikeTick = StrikeTick;
        this.Roots = Roots;
        this.Exercise = Exercise;
        this.Settlement = Settlement;
        this.AssetClass = AssetClass;
    }

    public string Symbol
    {
        get => _symbol;
        init => _symbol = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("An underlying needs a symbol.", nameof(Symbol)) : value;
    }

    public string CatalogExchange
    {
        get => _catalogExchange;
        init => _catalogExchange = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(
                "An underlying needs a catalog exchange.", nameof(CatalogExchange)) : value;
    }

    // Looking a contract UP and ROUTING an order are different questions, so they are kept apart.
    public string BrokerExchange
    {
        get => _brokerExchange;
        init => _brokerExchange = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(
                "An underlying needs a broker exchange.", nameof(BrokerExchange)) : value;
    }

    public string Currency
    {
        get => _currency;
        init => _currency = string.IsNullOrWhiteSpace(value) ? throw new ArgumentException("An underlying needs a currency.", nameof(Currency)) : value;
    }

    public decimal OptionMultiplier
    {
        get => _optionMultiplier;
        init => _optionMultiplier = value > 0 ? value : throw new ArgumentException($"Option multiplier must be positive (got {value}).", nameof(OptionMultiplier));
    }

    // The grid every strike on this underlying falls on. Kept to thousandths.
    public decimal StrikeTick
    {
        get => _strikeTick;
        // Scaling by 1000 and testing for a fractional part enforces the thousandths grid. 0.5
        // becomes 500 and passes, while 0.0005 becomes 0.5 and is rejected.
        init => _strikeTick = value > 0 && value * 1000m % 1m == 0
            ? value
            : throw new ArgumentException(
                $"Strike tick must be a positive multiple of 0.001 (got {value}).", nameof(StrikeTick));
    }

    public IReadOnlyList<Root> Roots
    {
        get => _roots;
        // The property pattern rejects both a null list and an empty one.
        init => _roots = value is { Count: > 0 }
            ? value
            : throw new ArgumentException("An underlying needs at least one root.", nameof(Roots));
    }

    public ExerciseStyle Exercise { get; init; }
    public SettlementKind Settlement { get; init; }
    public UnderlyingAssetClass AssetClass { get; init; }

    // How skeletal a short spread's max loss may be before the catalog calls it blown out, in the
    // currency a fill would charge for it.
    public decimal BlownOutWidthFloor
    {
        get => _blownOutWidthFloor;
        init => _blownOutWidthFloor = value > 0 ? value : throw new ArgumentException(
                $"A blown-out floor must be positive (got {value}).", nameof(BlownOutWidthFloor));
    }

    // American exercise is why nothing may short these contracts and wait, which is the whole
    // reason this is a property rather than a sentence in a comment.
    public bool CanBeAssignedEarly => Exercise == ExerciseStyle.American;

    /// <summary>
    /// Builds a new IndexInstrument from Symbol on each read, whatever the asset class.
    /// </summary>
    public IInstrument Instrument => new IndexInstrument(Symbol);

    /// <summary>
    /// Sets no floor, so the 50.00 default applies.
    /// </summary>
    public static readonly OptionUnderlying Spx = new(Symbol: "SPX", CatalogExchange: "CBOE", BrokerExchange: "CBOE", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.5m, Roots: [Root.SPX, Root.SPXW], Exercise: ExerciseStyle.European, Settlement: SettlementKind.Cash, AssetClass: UnderlyingAssetClass.Index);

    /// <summary>
    /// The object initializer runs after the constructor and replaces the 50.00 default with 5.00.
    /// </summary>
    public static readonly OptionUnderlying Xsp = new(Symbol: "XSP", CatalogExchange: "CBOE", BrokerExchange: "CBOE", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.50m, Roots: [Root.XSP], Exercise: ExerciseStyle.European, Settlement: SettlementKind.Cash, AssetClass: UnderlyingAssetClass.Index) { BlownOutWidthFloor = 5.00m };

    /// <summary>
    /// Contracts are looked up on CBOE but routed to RUSSELL.
    /// </summary>
    public static readonly OptionUnderlying Rut = new(Symbol: "RUT", CatalogExchange: "CBOE", BrokerExchange: "RUSSELL", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.5m, Roots: [Root.RUT, Root.RUTW], Exercise: ExerciseStyle.European, Settlement: SettlementKind.Cash, AssetClass: UnderlyingAssetClass.Index);

    /// <summary>
    /// American exercise, so CanBeAssignedEarly is true here, as it is for Qqq and Iwm.
    /// </summary>
    public static readonly OptionUnderlying Spy = new(Symbol: "SPY", CatalogExchange: "ARCA", BrokerExchange: "SMART", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.50m, Roots: [Root.SPY], Exercise: ExerciseStyle.American, Settlement: SettlementKind.Physical, AssetClass: UnderlyingAssetClass.Equity);

    public static readonly OptionUnderlying Qqq = new(Symbol: "QQQ", CatalogExchange: "NASDAQ", BrokerExchange: "SMART", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.50m, Roots: [Root.QQQ], Exercise: ExerciseStyle.American, Settlement: SettlementKind.Physical, AssetClass: UnderlyingAssetClass.Equity);

    public static readonly OptionUnderlying Iwm = new(Symbol: "IWM", CatalogExchange: "ARCA", BrokerExchange: "SMART", Currency: "USD", OptionMultiplier: 100m, StrikeTick: 0.50m, Roots: [Root.IWM], Exercise: ExerciseStyle.American, Settlement: SettlementKind.Physical, AssetClass: UnderlyingAssetClass.Equity);

    /// <summary>
    /// Static initializers run in textual order, so this list must stay below the six fields.
    /// Placed above them, it would capture nulls.
    /// </summary>
    public static IReadOnlyList<OptionUnderlying> Known { get; } = [Spx, Xsp, Rut, Spy, Qqq, Iwm];

    readonly string _symbol;
    readonly string _catalogExchange;
    readonly string _brokerExchange;
    readonly string _currency;
    readonly decimal _optionMultiplier;
    readonly decimal _strikeTick;
    readonly IReadOnlyList<Root> _roots;
    /// <summary>
    /// An instance field initializer runs before the constructor body, which is why an object
    /// initializer can still replace this value.
    /// </summary>
    readonly decimal _blownOutWidthFloor = 50.00m;
}
