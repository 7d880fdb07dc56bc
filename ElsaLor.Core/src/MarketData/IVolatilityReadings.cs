namespace ElsaLor.Core.MarketData;

/// <summary>
/// The governed volatility readings, per tracked index.
/// </summary>
public interface IVolatilityReadings
{
    /// <summary>The latest governed reading for an index, or null when there is none yet.</summary>
    VolatilityReading? Latest(VolatilityIndex index);
}

/// <summary>Which volatility index a reading is about.</summary>
public enum VolatilityIndex
{
    /// <summary>
    /// The only member; Latest(VolatilityIndex) takes no other index, so a new one means a new
    /// member here.
    /// </summary>
    Vix,
}

/// <summary>Where a volatility reading came from.</summary>
public enum VolatilityOrigin
{
    /// <summary>A value the platform rebuilt itself.</summary>
    Rebuilt,

    /// <summary>The vendor's published value.</summary>
    Vendor,

    /// <summary>A broker-published value.</summary>
    Broker,
}
