using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Live;

/// <summary>The injected owner of the broker connection and live market-data
/// subscription.</summary>
public interface ILiveBrokerRunner
{
    /// <summary>The manifest broker type this runner serves.</summary>
    string BrokerType { get; }

    /// <summary>Run the strategy against a real broker until it finishes or
    /// cancellation is requested. Returns a process exit code.</summary>
    Task<int> RunAsync(
        IStrategy strategy,
        LiveEngineOptions options,
        IRunEventSink events,
        IStrategyLogger log,
        CancellationToken ct);
}
