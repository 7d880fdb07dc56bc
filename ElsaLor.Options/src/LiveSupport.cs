using ElsaLor.Contracts;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// Live-side gates for an options strategy: the refusals a live run raises before it starts,
/// and the causes the live host attaches when option history or open interest cannot be
/// delivered live.
/// </summary>
public static class LiveSupport
{
    /// <summary>Reason string the live host attaches when option history is not available live.
    /// It is matched exactly, so a host must keep emitting this exact cause.</summary>
    public const string LiftedHistoryCause = "HistoryNotAvailableLive";

    /// <summary>Reason string the live host attaches when open interest is not available live.
    /// Same exact-match caveat as <see cref="LiftedHistoryCause"/>.</summary>
    public const string LiftedOpenInterestCause = "OpenInterestNotAvailableLive";

    /// <summary>
    /// Live-side gates the runner walks before any feed work is done. None currently apply, so
    /// the list is always empty.
    /// </summary>
    public static IReadOnlyList<RunRefusedException> Refusals(HistorySpec history, OptionDataSpec optionData)
    {
        // Arguments are checked even though no gate applies, so a null spec fails here as it will
        // once gates exist.
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(optionData);
        // A fresh empty list means the run is not refused.
        return [];
    }
}
