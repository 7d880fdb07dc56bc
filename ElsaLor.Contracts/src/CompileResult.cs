namespace ElsaLor.Contracts;

/// <summary>
/// One finding of a compile check: its severity ("error" or "warning"), its id (a compiler id such
/// as CS1002, or a TL id of the platform's own checks), its message and where it stands (1-based;
/// 0 when it has no place in the source).
/// </summary>
public sealed record CompileDiagnostic(string Severity, string Id, string Message, int Line = 0, int Column = 0);

/// <summary>
/// The answer of a compile check: whether the source compiled and passed the checks, the full name
/// of its strategy type, every finding, and what the approval screen shows of it.
/// </summary>
public sealed record CompileResult(
    bool Ok,
    string? StrategyType,
    IReadOnlyList<CompileDiagnostic> Diagnostics,
    StrategyDisclosures? Disclosures = null,
    string? UnderlyingSymbol = null,
    int? MaxDaysToExpiry = null);
