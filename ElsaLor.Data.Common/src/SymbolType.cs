namespace ElsaLor.Data.Common;

/// <summary>
/// The kind of a catalog symbol: the underlying's index or one of its options.
/// </summary>
public enum SymbolType
{
    Index,
    Option,

    /// <summary>The underlying's row is its index row.</summary>
    Underlying = Index,
}
