using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Options;

namespace ElsaLor.Live.Reconciliation;

/// <summary>
/// Reconciles the broker's positions against what the engine records (NAUTILUS-NET §6.5). Each
/// difference is classified instead of being reported as a blanket failure:
/// <list type="bullet">
/// <item>An <b>expected settlement</b> is an expired instrument the broker no longer holds (contract
/// §5.5 step 7).</item>
/// <item>An <b>expected assignment</b> is a short option the broker closed out by delivering shares on
/// its underlying (contract §12 Q32/Q33).</item>
/// <item>A divergence the engine has no account of (a manual trade, a corporate action) is the one that
/// fails.</item>
/// </list>
/// <para>
/// This operates on the broker's <i>delta</i> from the connect baseline (<see cref="AccountIdentity"/>'s
/// design), so a reused paper account's prior holdings — and the futures rows IBKR keeps listing at
/// quantity 0 for the life of the account — are neither mistaken for the engine's tickets nor "repaired"
/// back into existence, which would immediately break identity.
/// </para>
/// <para>
/// An instrument's quantity is only judged once no order against it is still resting: until then its
/// broker delta is still moving.
/// </para>
/// </summary>
public static class PositionReconciler
{
    /// <param name="engine">The engine tracker's positions.</param>
    /// <param name="broker">The account's current positions.</param>
    /// <param name="baseline">What the account held before this startup sent a single order.</param>
    /// <param name="inFlight">Instruments with an order still resting — their broker delta is still
    /// moving, so no verdict is reached on them this pass.</param>
    /// <param name="today">The session's calendar date, for judging expiry.</param>
    /// <param name="underlyingSymbol">The contract's underlying, passed explicitly because an option's
    /// own instrument does not carry it — held shares to offer against an expiry are recognised by it
    /// (contract §12 Q33). When empty, no assignment is recognised.</param>
    public static ReconciliationResult Reconcile(
        IReadOnlyDictionary<IInstrument, int> engine,
        IReadOnlyList<BrokerPosition> broker,
        AccountBaseline baseline,
        IReadOnlyCollection<IInstrument> inFlight,
        DateOnly today,
        string underlyingSymbol)
    {
        // Zero entries are dropped so a flat engine position reads the same as an absent one,
        // matching the broker side, which also drops zero deltas.
        var engineBy = engine.Where(kv => kv.Value != 0).ToDictionary(kv => kv.Key, kv => kv.Value);

        // The broker's position at each in-scope instrument, minus what the account already held at
        // connect — the quantity this startup's own trading accounts for.
        var brokerBy = DeltaFromBaseline(broker, baseline, engineBy);

        var settled = new List<SettledPosition>();
        var assigned = new List<AssignedPosition>();
        var divergences = new List<UnexplainedDivergence>();
        var withOrdersInFlight = new List<IInstrument>();

        // Shares the broker gained on equities the engine holds no position in. An assignment delivers
        // into a *different* instrument from the option it closes (contract §12 Q33), so these are
        // consumed as assignments explain them; what remains unclaimed is left as a divergence.
        var unclaimed = UnclaimedShares(brokerBy, engineBy);
        var deliveries = new HashSet<IInstrument>();  // holdings an assignment in this pass delivered into

        // Expiring instruments first, so each assignment's delivery is claimed before the delivered
        // shares' own difference is judged.
        foreach (var instrument in engineBy.Keys.Union(brokerBy.Keys).OrderByDescending(i => i is IExpiringInstrument).ToList())
        {
            engineBy.TryGetValue(instrument, out var engineQty);
            brokerBy.TryGetValue(instrument, out var brokerQty);
            if (engineQty == brokerQty) continue;

            // This check comes before every classification, so an instrument with a resting order
            // is never settled, assigned or reported as a divergence in this pass.
            if (inFlight.Contains(instrument))
            {
                withOrdersInFlight.Add(instrument);   // judged next pass, once the order has resolved
                continue;
            }

            // A short expiring option the broker has closed out, in whole or in part, matched to the
            // unclaimed shares its assignment delivered (contract §12 Q33).
            if (engineQty < 0 && brokerQty > engineQty && brokerQty <= 0
                && instrument is IExpiringInstrument
                && TryTakeAssignedShares(unclaimed, instrument, engineQty - brokerQty, underlyingSymbol,
                                         out var offset, out var offsetQuantity))
            {
                // The closed quantity is the part of the short position the broker no longer holds.
                assigned.Add(new AssignedPosition(instrument, ClosedQuantity: engineQty - brokerQty,
                                                  offset, offsetQuantity));
                // The delivery is recorded so that its own engine-versus-broker difference is
                // skipped later; expiring instruments are ordered first, so it is recorded before
                // the equity comes up.
                deliveries.Add(offset);
                continue;
            }

            // Only a zero broker delta counts as settlement, long or short alike; a short option
            // closed without matching delivered shares still lands here once it has expired.
            if (brokerQty == 0 && ExpiryRule.HasExpired(instrument, today))
            {
                settled.Add(new SettledPosition(instrument, ClosedQuantity: engineQty));
                continue;
            }

            // Shares an assignment in this pass delivered into are that assignment's offset, not a
            // divergence of their own (contract §12 Q33).
            if (instrument is EquityInstrument && deliveries.Contains(instrument))
                continue;

            // An equity whose shares no assignment claimed ends up here, as does a partial close
            // of an unexpired option.
            divergences.Add(new UnexplainedDivergence(instrument, engineQty, brokerQty));
        }

        // Instruments with orders in flight carry no verdict and are listed only so they can be
        // judged on a later pass.
        return new ReconciliationResult(settled, assigned, divergences, withOrdersInFlight);
    }

    private static Dictionary<IInstrument, int> DeltaFromBaseline(
        IReadOnlyList<BrokerPosition> broker,
        AccountBaseline baseline,
        IReadOnlyDictionary<IInstrument, int> engineBy)
    {
        bool inScope(IInstrument instrument) => baseline.InScope(instrument) || engineBy.ContainsKey(instrument);

        // A broker list naming the same instrument twice makes ToDictionary throw.
        var brokerQty = broker.Where(p => inScope(p.Instrument))
                              .ToDictionary(p => p.Instrument, p => p.SignedQuantity);

        // The baseline's keys are included so a prior holding the broker no longer lists still
        // counts: an opening of 100 with no broker row gives a delta of -100, while a broker row
        // of 130 gives 30.
        return brokerQty.Keys.Union(baseline.Opening.Keys).Where(inScope)
            .Select(i => (Instrument: i,
                          Committed: brokerQty.GetValueOrDefault(i) - baseline.OpeningFor(i)))
            .Where(p => p.Committed != 0)
            .ToDictionary(p => p.Instrument, p => p.Committed);
    }

    /// <summary>
    /// The shares the broker gained on equities the engine holds no position in. An assignment may
    /// explain them; whatever stays unclaimed is reported as a divergence.
    /// </summary>
    private static Dictionary<IInstrument, int> UnclaimedShares(
        IReadOnlyDictionary<IInstrument, int> brokerBy, IReadOnlyDictionary<IInstrument, int> engineBy) =>
        brokerBy.Where(kv => kv.Key is EquityInstrument && !engineBy.ContainsKey(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>
    /// Claims the unclaimed holding an assignment delivered into: on the contract's underlying, of the
    /// closed quantity times the option's multiplier, in the direction the option's right implies (an
    /// assigned short call delivers short shares, a short put long ones). A claimed holding is removed
    /// from the pool. Returns false when no holding matches, leaving the shortfall a divergence.
    /// </summary>
    private static bool TryTakeAssignedShares(
        Dictionary<IInstrument, int> unclaimed, IInstrument option, int closedQuantity, string underlyingSymbol,
        out IInstrument instrument, out int quantity)
    {
        // The out values are set first because every false return leaves through them.
        instrument = null!;
        quantity = 0;
        if (string.IsNullOrEmpty(underlyingSymbol) || option is not OptionContract contract) return false;
        // The closed quantity arrives negative, hence the Abs: an engine quantity of -3 against a
        // broker quantity of -1 closes 2 contracts, so a multiplier of 100 expects 200 shares,
        // signed -200 for a call and +200 for a put.
        var expected = Math.Abs(closedQuantity) * option.Multiplier;
        var expectedSign = contract.Right == Right.Call ? -1 : 1;

        var match = unclaimed
            .Where(kv => string.Equals(kv.Key.Symbol, underlyingSymbol, StringComparison.Ordinal))
            .Where(kv => Math.Abs(kv.Value) == expected)
            .Where(kv => Math.Sign(kv.Value) == expectedSign)
            .Select(kv => ((IInstrument?)kv.Key, kv.Value))
            .FirstOrDefault();
        // When nothing matches, FirstOrDefault yields a default tuple whose instrument is null,
        // which this pattern rejects.
        if (match is not (IInstrument claimed, var claimedQuantity)) return false;

        instrument = claimed;
        quantity = claimedQuantity;
        // Removing the claim keeps a second option in the same pass from being matched to the same
        // delivered shares.
        unclaimed.Remove(claimed);
        return true;
    }
}

/// <summary>An expired instrument the broker no longer holds: the expected settlement §5.5 step 7 defines.</summary>
public sealed record SettledPosition(IInstrument Instrument, int ClosedQuantity);

/// <summary>
/// A short option the broker closed out by assignment, with the shares the assignment delivered to
/// <paramref name="Delivered"/> — the broker's execution with no order ticket (contract §12 Q33).
/// </summary>
public sealed record AssignedPosition(
    IInstrument Option, int ClosedQuantity, IInstrument Delivered, int DeliveredQuantity);

/// <summary>
/// A difference with no expected-event explanation and no settlement either — a manual trade or a
/// corporate action — which disarms execution rather than being papered over.
/// </summary>
public sealed record UnexplainedDivergence(IInstrument Instrument, int EngineQuantity, int BrokerQuantity);
