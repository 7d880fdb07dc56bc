using ElsaLor.Core.MarketData;

namespace ElsaLor.Options.Volatility;

/// <summary>
/// One row of the decomposed VIX term structure: the option prices captured at a
/// single strike, broken out by right. Either <see cref="Call"/> or
/// <see cref="Put"/> may be null when the strike is only partially covered.
/// </summary>
public readonly record struct VixStrikeQuotes(
    decimal Strike,
    Quote? Call,
    Quote? Put);
