using ElsaLor.Contracts;
using ElsaLor.Core.Calendars;
using ElsaLor.Live;
using ElsaLor.Live.Approval;

namespace ElsaLor.Cli;

/// <summary>
/// The "live" block of a run-spec: which broker the run connects to, which account
/// environment, and the account-wide safety limits the hosted engine enforces.
/// </summary>
/// <remarks>
/// On a <b>live-environment</b> run the <see cref="Limits"/> block and the
/// <see cref="Approval"/> block are both required: a strategy trading real money
/// carries the limits the user approved it with.
/// </remarks>
public sealed class LiveSpec
{
    /// <summary>
    /// The broker the run connects to: a registered
    /// <see cref="IBrokerConnection"/>'s <c>Type</c> and its settings.
    /// </summary>
    public required ComponentSpec Broker { get; init; }

    /// <summary>
    /// Which account the run connects to: <see cref="BrokerEnvironment.Paper"/> or
    /// <see cref="BrokerEnvironment.Live"/>. Required.
    /// </summary>
    public BrokerEnvironment? Environment { get; init; }

    /// <summary>
    /// The account-wide safety limits: required on a live-environment run, optional
    /// on paper.
    /// </summary>
    public LiveLimitsSpec? Limits { get; init; }

    /// <summary>
    /// Whether the run adopts positions already held at the broker.
    /// </summary>
    public bool AdoptExistingPositions { get; init; }

    /// <summary>
    /// Order confirmation by a human: required on a live account, optional on paper.
    /// </summary>
    public LiveApprovalSpec? Approval { get; init; }

    /// <summary>
    /// Validates the block, naming the violated rule. Called from the startup
    /// validator so a run that cannot be bound refuses before a broker login.
    /// </summary>
    public void Validate()
    {
        // Checks run in order and the first violation is thrown, so the message names one rule
        // even when several fail.
        if (string.IsNullOrWhiteSpace(Broker.Type))
            throw new ArgumentException("live.broker.type is required.");

        if (Environment is null)
        {
            throw new ArgumentException(
                "live.broker.environment is required and must be 'paper' or 'live'.");
        }

        // Paper may omit limits. A limits block present on paper is still checked below.
        if (Environment == BrokerEnvironment.Live && Limits is null)
        {
            throw new ArgumentException(
                "live.limits is required for a live-environment run: a strategy "
                + "trading real money must carry the limits the user approved it with.");
        }

        // The cap is a positive allowed loss: 2500 permits up to 2,500 in account currency per
        // day. Zero or a negative value is refused.
        if (Limits is not null && Limits.AccountDailyLoss <= 0m)
        {
            throw new ArgumentException(
                "live.limits.accountDailyLoss must be greater than zero.");
        }

        // Null means no per-leg cap, but an explicit 0 is refused rather than read as either no
        // cap or no trading.
        if (Limits?.MaxContractsPerLeg is { } legCap && legCap <= 0)
        {
            throw new ArgumentException(
                "live.limits.maxContractsPerLeg must be greater than zero when present "
                + "(omit it for no per-leg cap).");
        }

        if (Limits?.MaxOpenContracts is { } openCap && openCap <= 0)
        {
            throw new ArgumentException(
                "live.limits.maxOpenContracts must be greater than zero when present (omit "
                + "it for no cap on total contracts held).");
        }

        // This is checked after the limits, so a live spec missing both blocks reports the limits.
        if (Environment == BrokerEnvironment.Live && Approval is null)
        {
            throw new ArgumentException(
                "live.approval is required for a live account.");
        }

        // The bounds are inclusive: 10 and 300 pass, 9 and 301 do not. A present block without the
        // field reads as 0 and is refused. This applies on paper too.
        if (Approval is { TimeoutSeconds: < OrderApprovalTimeout.MinSeconds or > OrderApprovalTimeout.MaxSeconds })
        {
            throw new ArgumentException(
                $"live.approval.timeoutSeconds must be between {OrderApprovalTimeout.MinSeconds} "
                + $"and {OrderApprovalTimeout.MaxSeconds}.");
        }
    }

    /// <summary>
    /// Builds the hosted engine's options from this block plus the run's already-
    /// validated settings and the resolved secret. <paramref name="settingsJson"/> is
    /// the broker settings document (<see cref="BrokerCredentials"/>).
    /// </summary>
    /// <param name="economicEvents">
    /// The scheduled economic events a deployment ships, or <see langword="null"/>
    /// when there are none. They are passed separately and are not a field of this
    /// block.
    /// </param>
    public LiveEngineOptions ToEngineOptions(
        string settingsJson,
        string strategyType,
        BrokerSecret? secret,
        ApprovalInbox inbox,
        EconomicEventSet? economicEvents = null)
    {
        // Environment! relies on Validate having run; on an unvalidated block without an
        // environment, .Value throws InvalidOperationException. The timeout runs on the system
        // clock, so 60 gives a human one minute of wall time.
        return new LiveEngineOptions(
            Environment!.Value,
            settingsJson,
            strategyType,
            secret,
            StopRequest: null,
            Limits: Limits?.ToLimits(),
            AdoptExistingPositions: AdoptExistingPositions,
            Approval: Approval is null
                ? null
                : new OrderApproval(
                    TimeSpan.FromSeconds(Approval.TimeoutSeconds), inbox,
                    TimeProvider.System),
            EconomicEvents: economicEvents);
    }
}

/// <summary>
/// Order confirmation by a human.
/// </summary>
public sealed class LiveApprovalSpec
{
    /// <summary>How long a human has to answer, in seconds (10 to 300).</summary>
    public int TimeoutSeconds { get; init; }
}

/// <summary>
/// The run's account-wide safety limits.
/// </summary>
public sealed class LiveLimitsSpec
{
    /// <summary>
    /// The per-leg contract cap, or <see langword="null"/> for none.
    /// </summary>
    public int? MaxContractsPerLeg { get; init; }

    /// <summary>
    /// The cap on the TOTAL contracts a run will hold across its open positions at once,
    /// or <see langword="null"/> for none.
    /// </summary>
    public int? MaxOpenContracts { get; init; }

    /// <summary>
    /// The account-wide daily loss cap, in account currency (positive = allowed loss).
    /// </summary>
    public decimal AccountDailyLoss { get; init; }

    /// <summary>Converts to the engine's library type.</summary>
    public LiveLimits ToLimits() => new(AccountDailyLoss, MaxContractsPerLeg, MaxOpenContracts);
}
