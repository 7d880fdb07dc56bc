namespace ElsaLor.Contracts;

/// <summary>
/// Broker / market health block carried on the `state.updated` push. Mirrors <c>Tcp.BrokerHealthDto</c>
/// in the web app — keep the wire shape in step.
/// </summary>
/// <param name="Connected"> True while the IB socket is up.</param>
/// <param name="LastTickAt"> Server clock at the most recent market-data tick. Null before the first tick.</param>
/// <param name="MarketOpen"> Whether RTH is currently open per the broker's reported trading hours.</param>
/// <param name="SessionCloseAt"> Time the current session closes. Null outside of trading hours.</param>
/// <param name="MarketDataFeed"> Market-data feed bucket: `"idle"`, `"live"`, `"delayed"`,
///     `"frozen"`, `"delayed_frozen"`.</param>
public sealed record BrokerHealthDto(
    bool Connected,
    string? LastTickAt,
    bool MarketOpen,
    string? SessionCloseAt,
    string MarketDataFeed);
