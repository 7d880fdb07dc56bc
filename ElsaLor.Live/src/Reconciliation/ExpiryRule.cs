using ElsaLor.Core.Instruments;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// Whether a contract passed on <i>this</i> engine's calendar (§24.5.8,
/// Cohesion #2). The rule lives in one place because two call sites
/// need it, and they must not answer differently: the per-decision
/// refresh skips expired contracts' off-system control requests, and
/// the opening-baseline census refuses to inherit or subtract a
/// position the session no longer owns.
/// </summary>
public static class ExpiryRule
{
    /// <summary>
    /// Today is <i>on</i> the engine's calendar — the clock that entered
    /// the decision's evidence (<see cref="LiveSetup.ControlNow"/>).
    /// There is no second notion of "today" (DESIGN.md §24.5.8).
    /// An instrument carrying no expiry reports false.
    /// </summary>
    public static bool HasExpired(IInstrument instrument, DateOnly today)
        => instrument is IExpiringInstrument expiring && expiring.Expiry <= today;
}
