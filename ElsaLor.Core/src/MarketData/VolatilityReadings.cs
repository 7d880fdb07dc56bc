#nullable enable

using ElsaLor.Contracts;

namespace ElsaLor.Core.MarketData;

/// <summary>
/// The refusal the engine's <c>ctx.Volatility</c> raises when a strategy reads a
/// <see cref="VolatilityIndex"/> the run did not declare, and <see cref="IVolatilityReadings.Undeclared"/>,
/// the reading behind it.
///
/// <para>Volatility refuses rather than answering with a silent <c>null</c>: a <c>null</c> on every
/// slice would read as a day with no VIX. Declaring the index is the fix this message names.</para>
/// </summary>
public static class VolatilityReadings
{
    /// <summary>The cause this refusal is keyed to.</summary>
    public const string NotDeclaredCause = "VolatilityIndexNotDeclared";

    /// <summary>
    /// The refusal for a strategy that reads an index its <c>DefineHistory()</c> did not declare.
    /// </summary>
    public static RunRefusedException NotDeclared(VolatilityIndex index) =>
        new(NotDeclaredCause,
            $"ctx.Volatility.Latest({index}) needs HistorySeries.{index} in DefineHistory(), for example "
            + $"HistorySpec.Of(1, HistorySeries.{index}). Without the declaration there are no readings, and a "
            + $"null on every slice would read as a day with no VIX.");

    /// <summary>
    /// The reading behind <c>ctx.Volatility</c> on a run that declared nothing. It refuses rather
    /// than answers.
    /// </summary>
    public static IVolatilityReadings Undeclared { get; } = new UndeclaredReadings();

    /// <summary>
    /// Stateless, so the one shared instance behind Undeclared serves every run; it holds no
    /// readings because a run that declared nothing has none to give.
    /// </summary>
    private sealed class UndeclaredReadings : IVolatilityReadings
    {
        /// <summary>
        /// Every index throws, including ones another run may have declared, so a strategy never
        /// gets a null it could mistake for a quiet market; the exception carries NotDeclaredCause
        /// and names the missing HistorySeries.
        /// </summary>
        public VolatilityReading? Latest(VolatilityIndex index) => throw NotDeclared(index);
    }
}
