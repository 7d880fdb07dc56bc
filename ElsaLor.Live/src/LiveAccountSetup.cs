namespace ElsaLor.Live;

/// <summary>
/// The account a strategy is about to take over, as the broker reported it.
/// </summary>
public sealed record LiveAccountSetup(
    string Account,
    decimal NetLiquidation,
    string Currency,
    BrokerEnvironment Environment,
    bool RequireLiveData,
    string MarketDataLines);
