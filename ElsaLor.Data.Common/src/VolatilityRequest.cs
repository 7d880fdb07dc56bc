using ElsaLor.Core.MarketData;

namespace ElsaLor.Data.Common;

/// <summary>
/// What volatility-index readings a strategy envelope asks for - the indices it reads `fromVix`
/// off, over the whole replay window.
/// </summary>
public sealed record VolatilityRequest(
    IReadOnlySet<VolatilityIndex> Indices,
    DateOnly FirstDate,
    DateOnly LastDate);
