namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>Market-data feed tier requested through reqMarketDataType.</summary>
public enum IbkrMarketDataType
{
    /// <summary>
    /// These values are the tier numbers that SetMarketDataType documents.
    /// </summary>
    Live = 1,
    Frozen = 2,
    Delayed = 3,
    DelayedFrozen = 4,
}
