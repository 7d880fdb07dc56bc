/*
 * Holds a strategy history, the date it was fetched for, and an asynchronous, cancellable refresh
 * that loads the history for a given date.
 */
using ElsaLor.Core.Strategies;

namespace ElsaLor.Live;

public sealed record LiveHistory(
    StrategyHistory Initial,
    DateOnly FetchedFor,
    Func<DateOnly, CancellationToken, Task<StrategyHistory>> Refresh);
