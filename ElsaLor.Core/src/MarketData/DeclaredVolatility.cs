#nullable enable

using ElsaLor.Contracts;

namespace ElsaLor.Core.MarketData;

/// <summary>
/// One <see cref="ElsaLor.Contracts.HistorySeries.Volatility"/> declaration: which indices the
/// run must carry readings for, and the readings themselves.
///
/// <see cref="None"/> is the declaration of a run that reads no <c>ctx.Volatility</c>.
/// </summary>
public sealed record DeclaredVolatility(
    IReadOnlySet<VolatilityIndex> Indices,
    IReadOnlyList<VolatilityReading> Readings)
{
    /// <summary>
    /// The declaration of a run that reads no <c>ctx.Volatility</c>.
    /// </summary>
    public static DeclaredVolatility None { get; } = new(
        new HashSet<VolatilityIndex>(),
        Array.Empty<VolatilityReading>());
}
