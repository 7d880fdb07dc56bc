#nullable enable

using System;
using QuanTAlib;
using ElsaLor.Contracts;

namespace ElsaLor.Core.MarketData;

/// <summary>A single timestamped reading of a volatility index.</summary>
public sealed record VolatilityReading(VolatilityIndex Index, DateTimeOffset AsOf, decimal Value, VolatilityOrigin Origin);
