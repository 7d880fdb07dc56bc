using System.Globalization;
using Microsoft.Extensions.Configuration;
using ElsaLor.Data.Common;

namespace ElsaLor.Cli;

/// <summary>
/// The "backtest" block of a run-spec: the window, the starting cash, and the spread
/// pricing the simulated book fills by.
/// </summary>
/// <remarks>
/// The two component blocks name the <c>Type</c> of a registered
/// <see cref="ElsaLor.Options.IOptionFillModel"/> and
/// <see cref="ElsaLor.Core.Commission.ICommissionModel"/>.
/// </remarks>
public sealed class BacktestSpec
{
    /// <summary>The market data source used when <see cref="MarketDataSource"/> is absent.</summary>
    public const ElsaLor.Cli.Backtest.MarketDataSourceKind DefaultMarketDataSource =
        ElsaLor.Cli.Backtest.MarketDataSourceKind.Extended;

    /// <summary>Inclusive first session day, <c>yyyy-MM-dd</c>.</summary>
    public required string Start { get; init; }

    /// <summary>Inclusive last session day, <c>yyyy-MM-dd</c>.</summary>
    public required string End { get; init; }

    /// <summary>
    /// What the account holds on the first day, default $100,000.
    /// </summary>
    public decimal StartingCapital { get; init; } = 100_000m;

    /// <summary>
    /// Whether the starting capital is fitted to the run before it starts.
    /// </summary>
    public bool FitStartingCapital { get; init; }

    /// <summary>
    /// The chain's quote cleaning. <see cref="QuoteCleaning.AllOn"/> is the default, so
    /// a run-spec without the field replays unchanged.
    /// </summary>
    public QuoteCleaning QuoteCleaning { get; init; } = QuoteCleaning.AllOn;

    /// <summary>
    /// The underlying whose options the chain holds.
    /// </summary>
    /// <remarks>
    /// Optional at the schema level, because a run-spec persisted before this field
    /// existed must still replay.
    /// </remarks>
    public ElsaLor.Options.OptionUnderlying? Underlying { get; init; }

    /// <summary>
    /// The fill model the chain prices legs by: a registered
    /// <see cref="ElsaLor.Options.IOptionFillModel"/>'s <c>Type</c> and settings.
    /// </summary>
    public required ComponentSpec FillModel { get; init; }

    /// <summary>
    /// The component whose <c>Type</c> names a registered
    /// <see cref="ElsaLor.Core.Commission.ICommissionModel"/>.
    /// </summary>
    public required ComponentSpec Commission { get; init; }

    /// <summary>
    /// Where the backtest deployment writes its result bundle. Optional: a run-spec
    /// without it is simulated only.
    /// </summary>
    public string? OutputDir { get; init; }

    /// <summary>
    /// Which concrete market data source the command path wires. Optional at the schema
    /// level, because a run-spec persisted before the switch must still replay; absent
    /// means <see cref="DefaultMarketDataSource"/>.
    /// </summary>
    public ElsaLor.Cli.Backtest.MarketDataSourceKind? MarketDataSource { get; init; }

    /// <summary>
    /// The window parsed to first and last session days, set by
    /// <see cref="Validate"/>.
    /// </summary>
    public System.DateOnly StartDate { get; private set; }

    /// <inheritdoc cref="StartDate"/>
    public System.DateOnly EndDate { get; private set; }

    /// <summary>
    /// Parses the window, setting <see cref="StartDate"/> and <see cref="EndDate"/>
    /// and throwing <see cref="ElsaLor.Contracts.RunRefusedException"/> for a window
    /// that does not parse or is inverted, or for a starting capital that is not positive.
    /// </summary>
    public void Validate()
    {
        if (!System.DateOnly.TryParse(Start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateOnly start))
        {
            // These refusals carry a code and a message, while the other spec validators throw
            // ArgumentException. RunSpec.Validate callers therefore see both types.
            throw new ElsaLor.Contracts.RunRefusedException(
                "BacktestStartNotADate",
                "backtest.start '" + Start + "' is not a valid date (expected yyyy-MM-dd).");
        }

        if (!System.DateOnly.TryParse(End, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out System.DateOnly end))
        {
            throw new ElsaLor.Contracts.RunRefusedException(
                "BacktestEndNotADate",
                "backtest.end '" + End + "' is not a valid date (expected yyyy-MM-dd).");
        }

        // A start equal to the end passes as a one-session window.
        if (end < start)
        {
            throw new ElsaLor.Contracts.RunRefusedException(
                "BacktestWindowInverted",
                $"backtest.end ({End}) must be on or after backtest.start ({Start}).");
        }

        // Capital is checked after the window, so a spec with a bad window and zero capital
        // reports the window.
        if (StartingCapital <= 0m)
        {
            throw new ElsaLor.Contracts.RunRefusedException(
                "BacktestStartingCapitalNotPositive",
                $"backtest.startingCapital must be positive (got {StartingCapital}).");
        }

        // The dates are assigned only after every check passes. A refused spec leaves StartDate
        // and EndDate at their default, and they mean nothing until Validate succeeds.
        StartDate = start;
        EndDate = end;
    }
}
