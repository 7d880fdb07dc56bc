using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Live.InteractiveBrokers.Execution;

/// <summary>
/// Shared implementation of <see cref="ILiveBrokerRunner"/> for the TWS wire family.
///
/// <para>
/// Each broker-specific subclass supplies its <see cref="BrokerType"/> and
/// <see cref="BrokerName"/>; nothing else in the live run differs between brokers, so nothing
/// else belongs in a subclass.
/// </para>
/// </summary>
public abstract class TwsLiveBrokerRunner : ILiveBrokerRunner
{
    /// <summary>
    /// This key identifies the broker to callers. BrokerName is used only in messages and is passed
    /// to the shared run.
    /// </summary>
    public abstract string BrokerType { get; }
    protected abstract string BrokerName { get; }

    /// <inheritdoc />
    public Task<int> RunAsync(
        IStrategy strategy, LiveEngineOptions options,
        IRunEventSink events, IStrategyLogger log, CancellationToken ct) =>
        LiveRunner.RunAsync(strategy, options, events, log, BrokerName, ct);
}
