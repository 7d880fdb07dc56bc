/*
 * Runs a broker fill diagnostic as a stage machine. Each call to Step runs the handler for the
 * current stage, which may submit an order, poll for its fill until a deadline, or move to the
 * next stage. Fills arrive through OnFill and are stored by order id, so waiting stages look them
 * up instead of reacting to events. The stages run in order: a one-contract buy that is then
 * closed, a debit vertical closed at market, and a credit vertical closed with CloseAll. Failures
 * that leave exposure, or that stop the first buy, abandon the rest by skipping every check not
 * yet recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics
{
    /// <summary>
    /// Buys one contract at the ask and observes whether it fills, then closes it. A debit
    /// vertical closed at market and a credit vertical closed with CloseAll follow.
    /// </summary>
    public sealed class FillPhase : IDiagnosticPhase
    {
        /// <summary>
        /// Any two-sided premium above this is an NBBO glitch, not a market, and is skipped: a
        /// sweep that happened to reach a crossed quote would otherwise hand the broker an
        /// implausible limit to reject.
        /// </summary>
        private static readonly decimal MaxSensiblePremium = 25m;

        /// <summary>Check ids for the combo and credit round trips.</summary>
        private const string ComboCheck = "fill.combo";
        private const string MarketCheck = "fill.market";
        private const string ShortCheck = "fill.short";
        private const string CloseAllCheck = "fill.closeAll";

        /// <summary>
        /// One span, from PhaseTimeoutSeconds, bounds every wait: each fill, each close and the
        /// PositionCloser.
        /// </summary>
        private readonly TimeSpan _timeout;
        private Stage _stage = Stage.PickSingle;
        /// <summary>
        /// Shared by all waiting stages. Every stage that submits resets it to ctx.Now plus the
        /// timeout before it switches to a waiting stage.
        /// </summary>
        private DateTimeOffset _deadline;
        /// <summary>
        /// Created only in StartCloseSingle. CloseSingle dereferences it with !, so that stage must
        /// never be reached another way.
        /// </summary>
        private PositionCloser? _closer;
        private Guid _buyOrderId;
        /// <summary>
        /// Assigned only after the buy is submitted. It is later compared by Equals with the
        /// portfolio position and with the fill leg.
        /// </summary>
        private OptionContract? _bought;
        // Second round trip: a two-leg vertical at a marketable limit, then flattened at market.
        private Guid _comboOrderId;
        private Guid _comboCloseId;
        private OptionContract? _comboHigh;
        private OptionContract? _comboLow;
        // Third step: a net credit vertical, then CloseAll.
        private Guid _shortOrderId;

        /// <summary>
        /// Keyed by order id, so a later fill for the same order replaces the earlier one. Waiting
        /// stages treat any entry as filled.
        /// </summary>
        private readonly Dictionary<Guid, Fill> _fills = new();

        public FillPhase(BrokerDiagnosticsParams p)
        {
            _timeout = TimeSpan.FromSeconds(p.PhaseTimeoutSeconds);
        }

        /// <summary>
        /// Abandon skips these ids. Because DiagnosticReport keeps the first outcome per id, checks
        /// already recorded are left as they are.
        /// </summary>
        public IReadOnlyList<string> CheckIds => DiagnosticChecks.Fill;

        public void OnFill(Fill fill)
        {
            _fills[fill.OrderId] = fill;
        }

        public PhaseState Step(IOptionContext ctx, DiagnosticReport report)
        {
            // Only one stage handler runs per Step. Done has no case and does nothing, so extra
            // calls after the end are harmless.
            switch (_stage)
            {
                case Stage.PickSingle:
                    PickSingle(ctx, report);
                    break;
                case Stage.AwaitBuy:
                    AwaitBuy(ctx, report);
                    break;
                case Stage.CloseSingle:
                    CloseSingle(ctx, report);
                    break;
                case Stage.PickCombo:
                    PickCombo(ctx, report);
                    break;
                case Stage.AwaitCombo:
                    AwaitCombo(ctx, report);
                    break;
                case Stage.CloseCombo:
                    CloseCombo(ctx, report);
                    break;
                case Stage.PickShort:
                    PickShort(ctx, report);
                    break;
                case Stage.AwaitShort:
                    AwaitShort(ctx, report);
                    break;
                case Stage.CloseShort:
                    CloseShort(ctx, report);
                    break;
            }

            return _stage == Stage.Done ? PhaseState.Done : PhaseState.Running;
        }

        /// <summary>
        /// Gives every fill check that never ran a skip, so ending the phase early can never leave a
        /// check silent or look like the broker rejected an order it was never offered.
        /// </summary>
        private void Abandon(DiagnosticReport report, string reason)
        {
            report.SkipRemaining(CheckIds, reason);
            _stage = Stage.Done;
        }

        private void PickSingle(IOptionContext ctx, DiagnosticReport report)
        {
            // Picks the cheapest ask. For example, with asks of 0.45 and 1.20 the 0.45 contract is
            // bought. The Ask! below assumes the filter leaves only quotes that have an ask.
            var candidate = ctx.Chain.Quotes
                .Where(DiagnosticOrders.IsTwoSided)
                .OrderBy(q => q.Ask!.Value)
                .FirstOrDefault();

            if (candidate is null)
            {
                Abandon(report, "no two-sided quote to buy");
                return;
            }

            decimal ask = candidate.Ask!.Value;
            // The comparison is strict: an ask of exactly 25.00 is still bought, while 25.01
            // abandons the phase.
            if (ask > MaxSensiblePremium)
            {
                Abandon(report, $"cheapest two-sided ask {ask:0.00} is implausible (over {MaxSensiblePremium:0})");
                return;
            }

            // A debit limit equal to the ask makes the single-contract buy marketable at the
            // quoted price.
            var order = new SpreadBuilder().Buy(candidate.Contract, 1).ForDebit(ask).Day();
            _buyOrderId = order.Id;

            try
            {
                ctx.Submit(order);
            }
            catch (Exception ex)
            {
                // Failing fill.candidate before Abandon matters: it records a failure, while every
                // later fill check becomes a skip.
                report.Fail("fill.candidate", "submit threw: " + ex.Message);
                Abandon(report, "buy could not be submitted");
                return;
            }

            _bought = candidate.Contract;
            report.Pass("fill.candidate", $"{candidate.Contract.Symbol} ask {ask:0.00}");
            // The wait is timed from the moment of submission, not from the start of the phase.
            _deadline = ctx.Now + _timeout;
            _stage = Stage.AwaitBuy;
        }

        private void AwaitBuy(IOptionContext ctx, DiagnosticReport report)
        {
            // On a fill, the position, commission and legs are checked before the close begins,
            // while the bought position still exists.
            if (_fills.TryGetValue(_buyOrderId, out var fill))
            {
                report.Pass("fill.buy", "buy filled");
                RecordBoughtPosition(ctx, report);
                RecordFillDetail(report, fill);
                StartCloseSingle(ctx, report);
                return;
            }

            if (ctx.Now < _deadline)
            {
                return;
            }

            // On timeout, the checks that depend on a fill are skipped. The close still runs,
            // because a fill arriving late could have left a position open.
            report.Fail("fill.buy", $"no fill within {_timeout.TotalSeconds:0}s");
            report.Skip("fill.position", "the buy never filled");
            report.Skip("fill.commission", "the buy never filled");
            report.Skip("fill.legs", "the buy never filled");

            CancelBuy(ctx);
            StartCloseSingle(ctx, report);
        }

        private void RecordBoughtPosition(IOptionContext ctx, DiagnosticReport report)
        {
            // Takes the first open position whose instrument equals the bought contract. Any other
            // open positions are ignored.
            var position = ctx.Portfolio.Positions.Values
                .FirstOrDefault(p => p.IsOpen && Equals(p.Instrument, _bought));

            // Passes only for a quantity of exactly 1. A quantity of 2 fails with the quantity the
            // portfolio shows.
            report.Record(
                "fill.position",
                position is not null && position.Quantity == 1,
                position is null ? "" : $"{position.Instrument.Symbol} x{position.Quantity} @ {position.AveragePrice:0.00}",
                position is null
                    ? "the portfolio shows no open position after the fill"
                    : $"expected quantity 1, portfolio shows {position.Quantity}");
        }

        private void RecordFillDetail(DiagnosticReport report, Fill fill)
        {
            // A zero or negative commission fails this check.
            report.Record(
                "fill.commission",
                fill.Commission > 0m,
                $"{fill.Commission:0.00}",
                "the broker reported a zero commission: every P&L figure downstream is then wrong");

            // Only a fill with exactly one leg is examined. With two legs, leg is null and the
            // failure reports the leg count.
            var leg = fill.Legs.Count == 1 ? fill.Legs[0] : null;
            report.Record(
                "fill.legs",
                leg is not null && leg.SignedQuantity == 1 && leg.Price > 0m && Equals(leg.Instrument, _bought),
                leg is null ? "" : $"1 leg, {leg.Instrument.Symbol} {leg.SignedQuantity:+#;-#;0} @ {leg.Price:0.00}",
                leg is null
                    ? $"expected 1 leg, the fill carried {fill.Legs.Count}"
                    : $"leg reports {leg.SignedQuantity:+#;-#;0} of {leg.Instrument.Symbol} @ {leg.Price:0.00}");
        }

        private void CancelBuy(IOptionContext ctx)
        {
            // No ticket means the order is no longer open, because it filled or was cancelled, so
            // there is nothing to cancel.
            var ticket = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == _buyOrderId);
            if (ticket is null)
            {
                return;
            }

            try
            {
                ctx.Cancel(ticket);
            }
            catch (Exception ex)
            {
                // A failed cancel is only logged, so the close still runs afterwards.
                ctx.Log.Error("Could not cancel the unfilled buy: " + ex.Message);
            }
        }

        private void StartCloseSingle(IOptionContext ctx, DiagnosticReport report)
        {
            // A fresh closer is built for the round trip. CloseSingle is called at once, so the
            // first close step happens in the same Step call.
            _closer = new PositionCloser(_timeout);
            _stage = Stage.CloseSingle;
            CloseSingle(ctx, report);
        }

        private void CloseSingle(IOptionContext ctx, DiagnosticReport report)
        {
            // Working means the closer has not finished, so the next Step polls again.
            var state = _closer!.Step(ctx);
            if (state == CloseState.Working)
            {
                return;
            }

            // The sell counts as filled if any order the closer sent has received a fill.
            bool sold = _closer.OrderIds.Any(_fills.ContainsKey);
            // Whether the buy filled is read back from the report rather than stored in a field.
            bool bought = report.Checks.Any(c => c.Id == "fill.buy" && c.Outcome == CheckOutcome.Pass);

            // When the account is flat after a buy that never filled, fill.sell is skipped rather
            // than failed, since nothing was sold.
            if (state == CloseState.Flat)
            {
                if (bought)
                {
                    report.Record("fill.sell", sold, "sell filled", "the sell never filled");
                }
                else
                {
                    report.Skip("fill.sell", "the buy never filled, so there was nothing to sell");
                }

                report.Pass("fill.flat", "the account is flat");
                // Realized P&L passes whatever its sign; the figure is only reported.
                report.Pass("fill.pnl", $"round-trip realized {ctx.Portfolio.RealizedPnl:0.00}");
                _stage = Stage.PickCombo;
                return;
            }

            // If the close ends without the account being flat, the run stops, so no later stage
            // trades on top of open exposure.
            report.Record("fill.sell", sold, "sell filled", $"the close did not confirm within {_timeout.TotalSeconds:0}s");
            string exposure = PositionCloser.Describe(ctx);
            report.Fail("fill.flat", "open exposure remains: " + exposure);
            report.Skip("fill.pnl", "the round trip did not complete");
            ctx.Log.Error("Diagnostics could not confirm flat; open exposure remains: " + exposure);
            Abandon(report, "the account did not return flat after the first round trip");
        }

        // ---- Second round trip: a debit vertical, then a market close ------------------

        private void PickCombo(IOptionContext ctx, DiagnosticReport report)
        {
            // When order is null, reason may also be null, so the skip below falls back to a fixed
            // text.
            var (order, high, low, reason) = DiagnosticOrders.BuildMarketableDebitVertical(ctx);
            if (order is null)
            {
                // A missing vertical skips only the two combo checks and moves on to the credit
                // step instead of abandoning.
                report.Skip(ComboCheck, reason ?? "no vertical to buy");
                report.Skip(MarketCheck, "no combo position to close at market");
                _stage = Stage.PickShort;
                return;
            }

            _comboOrderId = order.Id;
            try
            {
                ctx.Submit(order);
            }
            catch (Exception ex)
            {
                report.Fail(ComboCheck, "submit threw: " + ex.Message);
                report.Skip(MarketCheck, "no combo position to close at market");
                _stage = Stage.PickShort;
                return;
            }

            // The legs are kept only after a successful submit, because the close order is built
            // from them.
            _comboHigh = high;
            _comboLow = low;
            _deadline = ctx.Now + _timeout;
            _stage = Stage.AwaitCombo;
        }

        private void AwaitCombo(IOptionContext ctx, DiagnosticReport report)
        {
            if (_fills.TryGetValue(_comboOrderId, out var fill))
            {
                var legs = fill.Legs;
                // Needs exactly two legs with opposite signs. Legs of +1 and -1 pass; two +1 legs
                // fail.
                report.Record(
                    ComboCheck,
                    legs.Count == 2 && legs.Any(l => l.SignedQuantity > 0) && legs.Any(l => l.SignedQuantity < 0),
                    $"2 legs, net {fill.NetPrice:0.00}",
                    $"expected 2 opposite-signed legs, the fill carried {legs.Count} leg(s)");

                StartCloseCombo(ctx, report);
                return;
            }

            if (ctx.Now < _deadline)
            {
                return;
            }

            report.Fail(ComboCheck, $"the vertical did not fill within {_timeout.TotalSeconds:0}s");
            // The order is cancelled, then the close is still attempted in case part of the
            // package filled.
            CancelIfResting(ctx, _comboOrderId);
            StartCloseCombo(ctx, report);
        }

        private void StartCloseCombo(IOptionContext ctx, DiagnosticReport report)
        {
            // Nothing to flatten if the vertical never filled.
            if (!ctx.Portfolio.HasOpenPositions || _comboHigh is null || _comboLow is null)
            {
                // This branch is taken when there are no open positions at all, or when a leg is
                // missing.
                report.Skip(MarketCheck, "the vertical never filled, so there was nothing to close");
                _stage = Stage.PickShort;
                return;
            }

            // Close the exact combo package rather than sweeping the instruments: a market BUY of
            // the short leg on its own, without the long leg, would re-open exposure rather than
            // close it.
            var close = new SpreadBuilder()
                .Sell(_comboHigh, 1)
                .Buy(_comboLow, 1)
                .AtMarket()
                .Day();

            // The close id is kept so that CloseCombo waits for this particular order's fill, not
            // just any fill.
            _comboCloseId = close.Id;
            try
            {
                ctx.Submit(close);
            }
            catch (Exception ex)
            {
                report.Fail(MarketCheck, "the market close threw: " + ex.Message);
                // The vertical may still be open here, so the run is abandoned instead of going on
                // to the credit step.
                Abandon(report, "the combo could not be closed");
                return;
            }

            _deadline = ctx.Now + _timeout;
            _stage = Stage.CloseCombo;
        }

        private void CloseCombo(IOptionContext ctx, DiagnosticReport report)
        {
            // Both conditions are required: the market close must have filled and the portfolio
            // must show nothing open.
            if (_fills.ContainsKey(_comboCloseId) && !ctx.Portfolio.HasOpenPositions)
            {
                report.Pass(MarketCheck, "a market order closed the vertical");
                _stage = Stage.PickShort;
                return;
            }

            if (ctx.Now < _deadline)
            {
                return;
            }

            report.Fail(MarketCheck,
                $"the market close did not confirm within {_timeout.TotalSeconds:0}s; " +
                $"open exposure: {PositionCloser.Describe(ctx)}");
            // A timeout here leaves exposure, so the credit step is skipped along with everything
            // else.
            Abandon(report, "the account did not return flat after the combo round trip");
        }

        // ---- Third step: a credit position, then CloseAll -------------------------------

        private void PickShort(IOptionContext ctx, DiagnosticReport report)
        {
            // The legs are discarded because CloseAll flattens the portfolio rather than closing a
            // named package.
            var (order, _, _, reason) = DiagnosticOrders.BuildMarketableCreditVertical(ctx);
            if (order is null)
            {
                report.Skip(ShortCheck, reason ?? "no vertical to sell");
                report.Skip(CloseAllCheck, "no short position to close");
                // At this point every other fill check already has an outcome, so setting Done is
                // enough and Abandon is not needed.
                _stage = Stage.Done;
                return;
            }

            _shortOrderId = order.Id;
            try
            {
                ctx.Submit(order);
            }
            catch (Exception ex)
            {
                report.Fail(ShortCheck, "submit threw: " + ex.Message);
                report.Skip(CloseAllCheck, "no short position to close");
                _stage = Stage.Done;
                return;
            }

            _deadline = ctx.Now + _timeout;
            _stage = Stage.AwaitShort;
        }

        private void AwaitShort(IOptionContext ctx, DiagnosticReport report)
        {
            if (_fills.TryGetValue(_shortOrderId, out var fill))
            {
                // NetPrice is the package's net price: a credit is negative.
                report.Record(
                    ShortCheck,
                    fill.NetPrice < 0m,
                    $"sold to open at {fill.NetPrice:0.00}",
                    $"a credit vertical filled at {fill.NetPrice:0.00}: the broker lost the sign");
                StartCloseShort(ctx, report);
                return;
            }

            if (ctx.Now < _deadline)
            {
                return;
            }

            report.Fail(ShortCheck, $"the credit vertical did not fill within {_timeout.TotalSeconds:0}s");
            // As with the debit vertical, cancel first, then try to close anything a late fill
            // left open.
            CancelIfResting(ctx, _shortOrderId);
            StartCloseShort(ctx, report);
        }

        private void StartCloseShort(IOptionContext ctx, DiagnosticReport report)
        {
            // Nothing to close if the credit vertical never filled.
            if (!ctx.Portfolio.HasOpenPositions)
            {
                // Checks the whole portfolio, so any open position, not only this vertical, leads
                // on to CloseAll.
                report.Skip(CloseAllCheck, "the credit vertical never filled, so there was nothing to close");
                _stage = Stage.Done;
                return;
            }

            try
            {
                // CloseAll acts on every open position in the account.
                ctx.CloseAll();
            }
            catch (Exception ex)
            {
                // A throw from CloseAll ends the phase with only this check failed, because no
                // check remains unrecorded.
                report.Fail(CloseAllCheck, "CloseAll threw: " + ex.Message);
                _stage = Stage.Done;
                return;
            }

            _deadline = ctx.Now + _timeout;
            _stage = Stage.CloseShort;
        }

        private void CloseShort(IOptionContext ctx, DiagnosticReport report)
        {
            // Success is judged only by the portfolio being flat; unlike the combo close, no
            // particular order's fill is required.
            if (!ctx.Portfolio.HasOpenPositions)
            {
                report.Pass(CloseAllCheck, "CloseAll flattened the account");
                _stage = Stage.Done;
                return;
            }

            if (ctx.Now < _deadline)
            {
                return;
            }

            // On timeout the phase still ends as Done, but the report includes the remaining
            // exposure.
            report.Fail(CloseAllCheck,
                $"open exposure remains {_timeout.TotalSeconds:0}s after CloseAll: {PositionCloser.Describe(ctx)}");
            _stage = Stage.Done;
        }

        /// <summary>Cancels an order still resting on the book, so a timed-out order leaves nothing working.</summary>
        private static void CancelIfResting(IOptionContext ctx, Guid orderId)
        {
            // Does the same as CancelBuy, but for any order id. A missing ticket means the order
            // already left the book.
            var ticket = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == orderId);
            if (ticket is null)
            {
                return;
            }

            try
            {
                ctx.Cancel(ticket);
            }
            catch (Exception ex)
            {
                ctx.Log.Error("Could not cancel an unfilled order: " + ex.Message);
            }
        }

        /// <summary>
        /// Stages are listed in run order. Each handler sets the next stage explicitly, so the
        /// order here does not drive the sequence.
        /// </summary>
        private enum Stage
        {
            PickSingle,
            AwaitBuy,
            CloseSingle,
            PickCombo,
            AwaitCombo,
            CloseCombo,
            PickShort,
            AwaitShort,
            CloseShort,
            Done
        }
    }
}
