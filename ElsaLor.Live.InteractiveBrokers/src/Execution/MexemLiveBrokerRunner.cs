/*
 * Plugs MEXEM's two names into the shared TWS live run; nothing else differs.
 */
namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>MEXEM's implementation of <see cref="ILiveBrokerRunner"/>.</summary>
public sealed class MexemLiveBrokerRunner : TwsLiveBrokerRunner
{
    public override string BrokerType => "mexem";
    /// <summary>
    /// The display name the base RunAsync hands to LiveRunner.
    /// </summary>
    protected override string BrokerName => "MEXEM";
}
