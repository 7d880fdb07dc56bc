/*
 * Plugs LYNX's two names into the shared TWS live run; nothing else differs.
 */
namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>LYNX's implementation of <see cref="ILiveBrokerRunner"/>.</summary>
public sealed class LynxLiveBrokerRunner : TwsLiveBrokerRunner
{
    public override string BrokerType => "lynx";
    /// <summary>
    /// The display name the base RunAsync hands to LiveRunner.
    /// </summary>
    protected override string BrokerName => "LYNX";
}
