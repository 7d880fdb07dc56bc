using ElsaLor.Core.Strategies;

namespace ElsaLor.Data.Common;

/// <summary>
/// A source of the history a strategy declares.
/// </summary>
public interface IHistorySource
{
    /// <summary>The history the request asks for, as far as the source has it.</summary>
    Task<StrategyHistory> FetchAsync(HistoryRequest request, CancellationToken ct);
}
