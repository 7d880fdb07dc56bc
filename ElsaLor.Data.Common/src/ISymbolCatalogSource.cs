namespace ElsaLor.Data.Common;

/// <summary>
/// Where a replay's symbol catalog is read from.
/// </summary>
public interface ISymbolCatalogSource
{
    /// <summary>The catalog: the underlying's index row and the options in scope.</summary>
    Task<SymbolCatalog> LoadAsync(CancellationToken ct);
}
