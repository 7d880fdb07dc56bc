using ElsaLor.Core.Calendars;
using ElsaLor.Live.Approval;

namespace ElsaLor.Live;

/// <summary>Which account a run trades, and with which strategy.</summary>
public sealed record LiveEngineOptions(
    BrokerEnvironment Environment,
    string SettingsJson,
    string StrategyKind,
    BrokerSecret? Secret = null,
    LiveStopRequest? StopRequest = null,
    LiveLimits? Limits = null,
    bool AdoptExistingPositions = false,
    OrderApproval? Approval = null,
    EconomicEventSet? EconomicEvents = null)
{
    /// <summary>Live accounts require the exchange's real-time quotes.</summary>
    public bool RequireLiveData => Environment == BrokerEnvironment.Live;
}
