using ElsaLor.Core.MarketData;

namespace ElsaLor.Data.Common;

/// <summary>
/// A source of one volatility index's per-business-day history.
/// </summary>
public interface IVolatilityIndexSource
{
    /// <summary>Where this source's readings come from.</summary>
    VolatilityOrigin Origin { get; }

    /// <summary>Whether this source can provide readings for the index.</summary>
    bool Supports(VolatilityIndex index);

    /// <summary>The readings the source has for the requested index and range.</summary>
    Task<IReadOnlyList<VolatilityReading>> FetchAsync(VolatilityRequest request, CancellationToken ct);
}
