using ElsaLor.Core.Calendars;
using ElsaLor.Live;

namespace ElsaLor.Cli;

/// <summary>
/// The typed view of a full run-spec: which strategy to run, how, and the mode
/// block that mode requires. Optional blocks are nullable so each mode validates the
/// shape it needs.
/// </summary>
public sealed class RunSpec
{
    /// <summary>
    /// The strategy type of the broker diagnostic, which runs only in live mode
    /// against a paper account.
    /// </summary>
    public const string DiagnosticStrategyType = "brokerdiag";

    /// <summary>"backtest" or "live".</summary>
    public required string Mode { get; init; }

    /// <summary>The registered strategy and its settings.</summary>
    public required ComponentSpec Strategy { get; init; }

    /// <summary>The simulation block; required for <c>mode == "backtest"</c>.</summary>
    public BacktestSpec? Backtest { get; init; }

    /// <summary>The broker/limits block; required for <c>mode == "live"</c>.</summary>
    public LiveSpec? Live { get; init; }

    /// <summary>
    /// The scheduled economic events a live deployment ships, or <see langword="null"/>
    /// when none are shipped. Kept outside the <c>live</c> block.
    /// </summary>
    public ElsaLor.Contracts.EconomicEventsPayload? EconomicEvents { get; init; }

    /// <summary>
    /// Validates the spec's mode/block pairing and the required strategy fields,
    /// throwing on the first violation.
    /// </summary>
    public void Validate()
    {
        // Mode is matched exactly: "Live" or "BACKTEST" is refused.
        if (Mode is not ("backtest" or "live"))
        {
            throw new ArgumentException(
                "mode '" + Mode + "' is invalid (expected 'backtest' or 'live').");
        }

        if (string.IsNullOrWhiteSpace(Strategy.Type))
            throw new ArgumentException("strategy.type is required.");

        // Only the block for the chosen mode is validated. The other block, when present, is not
        // checked here.
        if (Mode == "backtest")
        {
            if (Backtest is null)
                throw new ArgumentException("mode 'backtest' requires a 'backtest' block.");
            Backtest.Validate();
        }
        else
        {
            if (Live is null)
                throw new ArgumentException("mode 'live' requires a 'live' block.");
            Live.Validate();
        }

        // This runs last, so in live mode Live is already known non-null with an environment set
        // when ValidateDiagnostic reads it.
        ValidateDiagnostic();
    }

    /// <summary>
    /// Confines the diagnostic strategy type to the one combination that is safe to
    /// act on: live mode against a PAPER account.
    /// </summary>
    private void ValidateDiagnostic()
    {
        // The type is compared case-insensitively, so "BrokerDiag" is confined as well.
        if (!Strategy.Type.Trim().Equals(DiagnosticStrategyType, StringComparison.OrdinalIgnoreCase))
            return;

        if (Mode != "live")
        {
            throw new ArgumentException(
                "strategy 'brokerdiag' runs only in live mode: it exists to exercise a "
                + "broker, and there is none to exercise in a backtest.");
        }

        // Live.Validate has already refused a missing environment, so a null never reaches this
        // check.
        if (Live!.Environment == BrokerEnvironment.Live)
        {
            throw new ArgumentException(
                "strategy 'brokerdiag' runs only against a PAPER account. It places real "
                + "orders, deliberately provokes a rejection the broker must refuse, and "
                + "buys and sells contracts to prove the fill path works. Point it at a "
                + "paper account instead.");
        }
    }
}
