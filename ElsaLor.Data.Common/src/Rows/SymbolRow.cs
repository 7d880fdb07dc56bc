/*
 * Holds one catalog row per symbol, which SymbolCatalog maps to contracts.
 */
using ElsaLor.Options;

namespace ElsaLor.Data.Common.Rows;

/// <summary>
/// Index rows leave the optional fields null; option rows without expiry, right or strike make
/// SymbolCatalog throw.
/// </summary>
public sealed record SymbolRow(int Id, string Name, SymbolType Type,
    DateOnly? ExpirationDate = null, Right? Right = null, double? Strike = null);
