namespace ElsaLor.Contracts;

/// <summary>
/// The generic fill <c>Origin</c> vocabulary a <see cref="FillEvent"/> carries to name which
/// fill-ingestion path produced it, without leaking an execution ingestor's internal fill-origin
/// enum across the transport contract.
/// </summary>
/// <remarks>
/// Written as plain strings (the same payload as a literal) so a serialized fill reads as the bare
/// genericized label. The vocabulary is open — a new execution ingestor mints a new origin string
/// (per the <see cref="FillEvent"/> contract) — and this class names the shared members so a native
/// fill emitter and a projector reference the value rather than repeating the literal.
/// </remarks>
public static class FillOrigins
{
    /// <summary>A fill synthesized from an order/status snapshot (the native emitter's estimate).</summary>
    public const string Order = "order";

    /// <summary>A fill ingested from an actual execution's settlement side.</summary>
    public const string Settlement = "settlement";

    /// <summary>A fill from an options American-style exercise / expiry assignment.</summary>
    public const string Assignment = "assignment";

    /// <summary>A synthetic fill representing the cash-PnL delta a position-adjustment row recorded.</summary>
    public const string Adjustment = "adjustment";

    /// <summary>Whether <paramref name="origin"/> is one of the shared origin labels.</summary>
    public static bool IsKnown(string? origin)
        => origin is not null && All.Contains(origin, StringComparer.Ordinal);

    /// <summary>The shared origin labels, in declaration order.</summary>
    public static IReadOnlyList<string> All { get; } = [Order, Settlement, Assignment, Adjustment];
}
