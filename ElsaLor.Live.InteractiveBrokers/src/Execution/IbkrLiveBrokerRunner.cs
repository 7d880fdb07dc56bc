/*
 * Plugs IBKR's two names into the shared TWS live run; nothing else differs.
 */
namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>IBKR's implementation of <see cref="ILiveBrokerRunner"/>.</summary>
public sealed class IbkrLiveBrokerRunner : TwsLiveBrokerRunner
{
    public override string BrokerType => "ibkr";
    /// <summary>
    /// The display name the base RunAsync hands to LiveRunner.
    /// </summary>
    protected override string BrokerName => "IBKR";
}
