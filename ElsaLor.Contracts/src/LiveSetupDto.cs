namespace ElsaLor.Contracts;

/// <summary>
/// Description of the currently-attached `LiveSetup`, carried on the `state.updated` push so
/// the console can show what the engine is wired up to (which account, what universe, what
/// feed). Populated once at attach time and stable for the attach's lifetime — a strategy
/// change tears the old `LiveSetup` down and attaches a new one, so this is a single snapshot
/// rather than a per-tick field. Mirrors <c>Tcp.LiveSetupDto</c> in the web app — keep the
/// wire shape in step.
/// </summary>
/// <param name="Account"> Broker account (matches the order-route account).</param>
/// <param name="NetLiquidationAtStart"> Broker NetLiquidation at attach time.</param>
/// <param name="Currency"> Portfolio currency.</param>
/// <param name="Environment"> `"PAPER"` or `"LIVE"` — which IB endpoint the engine's pointed at. Rendered as a
/// banner in the console.</param>
/// <param name="RequireLiveData"> When true the engine refuses delayed / frozen / delayed-frozen data and stops
/// instead of trading.</param>
/// <param name="Underlying"> Display label for the traded symbol. Useful for the header; matches the engine's
/// own <c>_underlyingLabel</c>.</param>
/// <param name="Universe"> Active universe (e.g. `"ETH_MICRO"`).</param>
/// <param name="Band"> Current vol-regime band (e.g. `"crushed"`).</param>
/// <param name="Cadence"> Active cadence (e.g. `"0DTE_NIGHTLY"`).</param>
/// <param name="StrategyKind"> Strategy label (e.g. `"Vanna/BSH"`).</param>
/// <param name="EntryClass"> Active entry class (e.g. `"THETA_FARMING"`).</param>
/// <param name="MarketDataLines"> Real-time market-data lines configured on the broker session.</param>
public sealed record LiveSetupDto(
    string Account,
    decimal NetLiquidationAtStart,
    string Currency,
    string Environment,
    bool RequireLiveData,
    string Underlying,
    string Universe,
    string Band,
    string Cadence,
    string StrategyKind,
    string EntryClass,
    string MarketDataLines);
