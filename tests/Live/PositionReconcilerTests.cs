/*
 * Checks how PositionReconciler sorts a gap between the run's holdings and the broker's. It
 * becomes a settlement, an assignment or an unexplained divergence, depending on the date against
 * expiry and on what the broker holds in its place.
 */
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Live.Reconciliation;
using ElsaLor.Options;

namespace ElsaLor.Tests.Live;

public class PositionReconcilerTests
{
    static readonly DateOnly Expiry = new(2024, 6, 21);

    /// <summary>
    /// The run holds one instrument at the given quantity, with AccountBaseline.None and the
    /// remaining arguments fixed.
    /// </summary>
    static ReconciliationResult Reconcile(IInstrument held, int quantity, DateOnly today, params BrokerPosition[] broker) =>
        PositionReconciler.Reconcile(new Dictionary<IInstrument, int> { [held] = quantity }, broker,
            AccountBaseline.None, [], today, "SPY");

    [Fact]
    public void An_expired_option_the_broker_no_longer_holds_is_settled_and_an_unexpired_one_is_unexplained()
    {
        var call = new OptionContract(Root.SPXW, Expiry, 5400m, Right.Call);

        // On expiry day a missing short call is settled. A day earlier the same gap is
        // unexplained, reported with run quantity -1 and broker quantity 0.
        var expired = Reconcile(call, -1, Expiry);
        var unexpired = Reconcile(call, -1, Expiry.AddDays(-1));

        Assert.Equal(new SettledPosition(call, -1), Assert.Single(expired.Settlements));
        Assert.Empty(expired.Unexplained);
        Assert.Equal(new UnexplainedDivergence(call, -1, 0), Assert.Single(unexpired.Unexplained));
        Assert.Empty(unexpired.Settlements);
    }

    [Fact]
    public void A_short_put_closed_with_its_shares_delivered_is_an_assignment()
    {
        var put = new OptionContract(Root.SPY, Expiry, 500m, Right.Put);
        var shares = new EquityInstrument("SPY");

        // Three days before expiry the put is gone and the broker holds 200 SPY shares. That
        // matches two contracts at 100 shares each, so the gap is an assignment rather than an
        // unexplained divergence.
        var result = Reconcile(put, -2, Expiry.AddDays(-3), new BrokerPosition(shares, 200));

        Assert.Equal(new AssignedPosition(put, -2, shares, 200), Assert.Single(result.Assignments));
        Assert.Empty(result.Unexplained);
    }
}
