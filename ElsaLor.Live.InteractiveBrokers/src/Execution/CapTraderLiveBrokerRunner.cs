namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>
/// Host wiring for <c>captrader</c> sessions. Inherits all behaviour from the
/// shared TWS runner; only the broker type tag and human-readable name are
/// CapTrader-specific.
/// </summary>
public sealed class CapTraderLiveBrokerRunner : TwsLiveBrokerRunner
{
    /// <summary>
    /// This tag must match the session's broker type string exactly for this runner to be selected.
    /// </summary>
    public override string BrokerType => "captrader";

    protected override string BrokerName => "CapTrader";
}
