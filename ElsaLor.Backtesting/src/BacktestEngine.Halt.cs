/*
 * Stops a strategy partway through a run and handles the day-start and day-end events that rewrite
 * what it holds. Halt records a day and a reason, cancels every resting order and sends market
 * orders that flatten each open position. Halted is then checked before nearly every strategy
 * callback elsewhere in the engine. ApplyAdjustments runs at the start of a new trading day and
 * swaps a re-struck series for its successor through a fill that books no gain or loss.
 * AskAboutAssignment puts an early assignment to the strategy and halts the run when the strategy
 * answers HaltAndFlatten.
 */
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Backtesting;

// Halting, the halt warning, contract adjustments and early assignments.
public sealed partial class BacktestEngine<TMarket>
{
    /// <summary>
    /// The trading day the halt took effect. It is null both before any halt and for a halt made
    /// before the first trading day, so only the reason tells whether a halt happened.
    /// </summary>
    private DateOnly? _haltedOn;
    private string? _haltedBecause;

    /// <summary>
    /// Keyed on the reason rather than the day, because a halt before the first slice leaves
    /// _haltedOn null.
    /// </summary>
    private bool Halted => _haltedBecause is not null;

    private void ApplyAdjustments(DateOnly previous, DateOnly day, IStrategy strategy, IStrategyContext ctx)
    {
        if (_adjustments is null) return;
        // ToDictionary throws on a repeated key, so this expects at most one open position per
        // instrument.
        var held = _portfolio.OpenPositions.ToDictionary(p => p.Instrument);
        // Resting orders count too: an order resting on a re-struck series is cancelled with it.
        var series = held.Keys.Concat(_provider.RestingOrderInstruments).Distinct();
        // Only changes that touch a held or resting series, between the last trading day seen and
        // this one, are asked for.
        var due = _adjustments.Due(previous, day, series);
        if (due.Count == 0) return;
        var refitted = new List<IInstrument>();
        foreach (var change in due)
        {
            // Orders on the old series are cancelled whether or not a position is held in it.
            foreach (var cancelled in _provider.CancelOrdersOn(change.From, _now))
                _config.Logger.Warn($"Order {cancelled.OrderId} was cancelled on {day:yyyy-MM-dd}: it rested on {change.From.Symbol}, " +
                    $"which the exchange re-struck as {change.To.Symbol} that day, and the exchanges cancel orders resting on a re-struck series.");
            if (held.TryGetValue(change.From, out var position))
            {
                var quantity = position.Quantity;
                var average = position.AveragePrice;
                // Both legs carry the old average price, so the swap books no gain or loss. For
                // example, -3 held at 2.10 becomes a +3 leg on From and a -3 leg on To, both at
                // 2.10.
                var swap = new Fill(Guid.NewGuid(), _now, new LegFill[]
                {
                    new(change.From, -quantity, average),
                    new(change.To, quantity, average),
                }, 0m, 0m)
                {
                    Adjustment = change,
                    Origin = FillOrigin.Adjustment,
                };
                _portfolio.ApplyFill(swap);
                _fills.Add(swap);
                FillApplied?.Invoke(swap);
                // Once a halt has been recorded with a day, the strategy is not told. Instead the
                // new contract gets its own closing market order, because the halt's closing order
                // rested on From and was cancelled above.
                if (_haltedOn is null) strategy.OnFill(ctx, swap);
                else _provider.Submit(Order.Create(new[] { new OrderLeg(change.To,
                    quantity > 0 ? Side.Sell : Side.Buy, Math.Abs(quantity)) },
                    0m, OrderType.Market, TimeInForce.Gtc, null));
                _config.Logger.Warn($"{change.From.Symbol} became {change.To.Symbol} on {day:yyyy-MM-dd}. {change.Reason}. The {quantity:+0;-0} contract(s) held " +
                    $"carry over at the same cost, and from here they are marked, closed and settled as the new contract.");
                refitted.Add(change.To);
            }
        }
        // Subscribed only for series that carried a position, so later slices quote what must now
        // be marked and closed.
        if (refitted.Count > 0) _data.Subscribe(refitted);
    }

    /// <summary>
    /// Whether a whole interval has passed since the data callback last ran, recording now as the
    /// last run when it has; the first call is always due.
    /// </summary>
    private static bool IsCadenceDue(ref DateTimeOffset? last, DateTimeOffset now, TimeSpan interval)
    {
        // For example, with a 5-minute interval and the last run at 9:30, a call at 9:34 is not
        // due. A call at 9:36 is due and records 9:36, not 9:35, as the last run.
        if (last is null || now - last.Value >= interval)
        {
            last = now;
            return true;
        }
        return false;
    }

    private void AskAboutAssignment(AssignmentNotice notice, DateOnly day, IStrategy strategy, IStrategyContext ctx)
    {
        // After a halt the strategy is no longer asked. The assignment's settlement fill has
        // already been applied by the caller.
        if (Halted) return;
        _config.Logger.Warn($"{notice.Option.Symbol} was assigned on {day:yyyy-MM-dd}, before its expiry: " +
            $"{notice.AssignedQuantity} contract(s), {notice.DeliveredQuantity} {notice.Delivered.Symbol}. " +
            "The leg is closed at its intrinsic value, which stands in for taking the shares and selling them at once.");
        // Any other answer keeps the run trading, and only then is the liquidation note
        // considered.
        if (strategy.OnAssignment(ctx, notice) == AssignmentAction.HaltAndFlatten)
        {
            Halt(day, notice.Option.Symbol + " was assigned and the strategy asked to stop.",
                "HaltAndFlatten is what OnAssignment answers by default for an assignment before expiry; override it and return " +
                nameof(AssignmentAction) + "." + nameof(AssignmentAction.Liquidate) + " to sell the shares and keep trading.");
            return;
        }
        // LiquidateNote may yield nothing, in which case nothing is logged.
        if (LiquidateNote.For(notice, _portfolio.OpenPositions, _provider.RestingOrderInstruments) is { } note)
            _config.Logger.Warn(note);
    }

    /// <summary>
    /// Overwrites any earlier day and reason. Both callers check Halted first, so in practice a run
    /// halts once.
    /// </summary>
    private void Halt(DateOnly? day, string because, string? advice = null)
    {
        _haltedOn = day;
        _haltedBecause = because;
        // Cancelling first means nothing already working can fill after the book has been
        // flattened.
        foreach (var resting in _provider.GetOpenOrders())
            _provider.Cancel(resting);
        // Sent straight to the provider, so these closing orders skip Submit's halted check and
        // its margin and cash refusal.
        foreach (var position in _portfolio.OpenPositions)
            _provider.Submit(Order.Create(new[] { new OrderLeg(position.Instrument,
                position.Quantity > 0 ? Side.Sell : Side.Buy, Math.Abs(position.Quantity)) },
                0m, OrderType.Market, TimeInForce.Gtc, null));
        _config.Logger.Warn($"{because} The strategy stopped {OnDay(day)}: its open orders are cancelled, what it still holds is closed at market, and it trades no more in this run. " +
            "A live run stops too, but closes nothing: it leaves what it holds for the user." + (advice is null ? "" : " " + advice));
    }

    /// <summary>
    /// Called at the end of the run and also when the replay fails.
    /// </summary>
    private void WarnHalted()
    {
        if (!Halted) return;
        _config.Logger.Warn(_haltedOn is { } day
            ? $"This run stopped trading on {day:yyyy-MM-dd}: {_haltedBecause} Everything after that " +
                "date is a flat book, not the strategy's decisions."
            : "This run stopped trading before its first trading day: " + _haltedBecause + " Nothing in it is the strategy's decisions.");
    }

    /// <summary>
    /// Supplies the halt message's wording for a halt made before the first slice, when the day is
    /// null.
    /// </summary>
    private static string OnDay(DateOnly? day) => day is { } on ? $"on {on:yyyy-MM-dd}" : "before its first trading day";
}
