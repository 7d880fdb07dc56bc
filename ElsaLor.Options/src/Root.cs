namespace ElsaLor.Options;

/// <summary>An option underlying's root symbol, checked against the OCC root field when it is built, with the
/// roots the toolset knows as constants.</summary>
/// <remarks>The roots come in pairs that trade the <i>same underlying</i> but settle differently. <c>SPX</c> and
/// <c>SPXW</c> are both S&amp;P 500 options; <c>SPX</c> settles to a morning auction of the open, <c>SPXW</c> to
/// the close.</remarks>
public readonly record struct Root(string Symbol) : IComparable<Root>
{
    /// <summary>
    /// IsAmSettled is true only for SPX and RUT. Every other root here, SPXW and RUTW included,
    /// reads as not AM-settled.
    /// </summary>
    public static readonly Root SPX = new("SPX");
    public static readonly Root SPXW = new("SPXW");
    public static readonly Root RUT = new("RUT");
    public static readonly Root RUTW = new("RUTW");
    public static readonly Root XSP = new("XSP");

    // The ETFs, so a strategy can trade an underlying whose options carry the same root.
    public static readonly Root SPY = new("SPY");
    public static readonly Root QQQ = new("QQQ");
    public static readonly Root IWM = new("IWM");

    /// <summary>The root symbol, checked for the things that are true of every OCC root field.</summary>
    /// <remarks>The name is validated because it might come off the wire — from decoding an OCC symbol — so
    /// <c>new Root("spx")</c> is refused rather than becoming a root that never matches an uppercase symbol.</remarks>
    public string Symbol { get; } = Validate(Symbol);

    /// <summary>OCC root symbols are uppercase; sorting them ordinally keeps the package in one case.</summary>
    public int CompareTo(Root other) => string.CompareOrdinal(Symbol, other.Symbol);

    /// <summary>
    /// This is ordinal. A default root's null symbol sorts before every validated one.
    /// </summary>
    public static bool operator <(Root left, Root right) => left.CompareTo(right) < 0;

    public static bool operator <=(Root left, Root right) => left.CompareTo(right) <= 0;

    public static bool operator >(Root left, Root right) => left.CompareTo(right) > 0;

    public static bool operator >=(Root left, Root right) => left.CompareTo(right) >= 0;

    /// <summary>The symbol itself, or empty for a default root.</summary>
    public override string ToString() => Symbol ?? "";

    /// <summary>Non-empty, uppercase, no whitespace, at most six characters — OCC's fixed root field.</summary>
    private static string Validate(string symbol)
    {
        // This also catches null, which is what a default Root carries. A blank or whitespace-only
        // name gets the emptiness message.
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("A root symbol must be non-empty.", nameof(symbol));

        // This catches whitespace inside or around a non-blank name, such as "SPX W".
        if (symbol.Any(char.IsWhiteSpace))
            throw new ArgumentException($"Root '{symbol}' must not contain whitespace.", nameof(symbol));

        // Invariant casing keeps the check independent of the host culture. Digits pass unchanged.
        if (symbol != symbol.ToUpperInvariant())
            throw new ArgumentException($"Root '{symbol}' must be uppercase.", nameof(symbol));

        // Six is the width of the OCC root field. "SPXW" at four fits.
        if (symbol.Length > 6)
            throw new ArgumentException($"Root '{symbol}' exceeds the 6-character OCC root field.", nameof(symbol));

        return symbol;
    }

    /// <summary>Settles to the opening auction of the last trading day rather than at the close.</summary>
    public bool IsAmSettled => Symbol == SPX.Symbol || Symbol == RUT.Symbol;

    /// <summary>True for an AM-settled root other than <c>SPX</c>.</summary>
    public bool DeclaresAmSettledSeries => IsAmSettled && Symbol != SPX.Symbol;
}
