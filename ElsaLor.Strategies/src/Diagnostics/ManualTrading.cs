using System.Collections.Concurrent;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Idle strategy that the operator submits, modifies and cancels orders through.
///
/// Orders go through <see cref="IOptionContext.Submit"/> with true multi-leg combos; nothing is faked
/// leg by leg. The operator's combo becomes a real combo order that carries its per-leg ratios.
/// </summary>
public sealed class ManualTrading : OptionStrategyBase, IOperatorOrderSink
{
    private readonly ManualTradingParams _p;
    private readonly Root[] _roots;
    private readonly ConcurrentQueue<OperatorCommand> _pending = new();

    /// <summary>The strategy the live host loads.</summary>
    public ManualTrading() : this(new ManualTradingParams()) { }

    /// <param name="p">Run parameters.</param>
    public ManualTrading(ManualTradingParams p)
    {
        _p = p;
        // A null Roots list gives an empty root set. Symbols are upper-cased so that operator
        // input in any case matches the chain.
        _roots = (p.Roots ?? System.Array.Empty<string>())
            .Select(r => new Root(r.ToUpperInvariant()))
            .ToArray();
    }

    /// <inheritdoc />
    public void Enqueue(OperatorCommand command) => _pending.Enqueue(command);

    /// <inheritdoc />
    public override OptionSelector DefineUniverse() =>
        OptionSelector.All.Roots(_roots).DteBetween(_p.MinDte, _p.MaxDte);

    /// <inheritdoc />
    public override OptionSelector DefineBand(OptionSelector universe) => universe.AroundSpot(_p.BandPct);

    /// <remarks>
    /// Drains the command queue once a second.
    /// </remarks>
    public override Cadence Cadence => Cadence.Every(System.TimeSpan.FromSeconds(1));

    /// <inheritdoc />
    public override void OnData(IOptionContext ctx)
    {
        // Enqueue can run on another thread, which is why the queue is concurrent. Each cycle
        // applies everything queued so far, in arrival order.
        while (_pending.TryDequeue(out var command))
            Apply(ctx, command);
    }

    private static void Apply(IOptionContext ctx, OperatorCommand command)
    {
        // A command type without a case here is dropped without any log line.
        switch (command)
        {
            case SubmitOrderCommand s: ApplySubmit(ctx, s); break;
            case ModifyOrderCommand m: ApplyModify(ctx, m); break;
            case CancelOrderCommand c: ApplyCancel(ctx, c); break;
        }
    }

    private static void ApplySubmit(IOptionContext ctx, SubmitOrderCommand command)
    {
        Core.Orders.Order order;
        // A command that fails validation is logged and dropped, and nothing reaches the broker.
        try { order = Build(command); }
        catch (System.Exception e)
        {
            ctx.Log.Error($"manual: submit refused: {e.Message}");
            return;
        }

        try
        {
            var ticket = ctx.Submit(order);
            ctx.Log.Info($"manual: submitted {Describe(command)} as {ticket.OrderId}");
        }
        catch (System.Exception e) { ctx.Log.Error($"manual: submit failed: {e.Message}"); }
    }

    private static void ApplyModify(IOptionContext ctx, ModifyOrderCommand command)
    {
        // Only orders still in OpenOrders can be found. An id for an order that has filled, been
        // cancelled or never existed is logged and ignored.
        var ticket = Find(ctx, command.OrderId);
        if (ticket is null)
        {
            ctx.Log.Error($"manual: no working order {command.OrderId} to modify");
            return;
        }
        try
        {
            ctx.Modify(ticket, command.NetLimit);
            ctx.Log.Info($"manual: modified {command.OrderId} to {command.NetLimit:0.00}");
        }
        catch (System.Exception e) { ctx.Log.Error($"manual: modify failed: {e.Message}"); }
    }

    private static void ApplyCancel(IOptionContext ctx, CancelOrderCommand command)
    {
        var ticket = Find(ctx, command.OrderId);
        if (ticket is null)
        {
            ctx.Log.Error($"manual: no working order {command.OrderId} to cancel");
            return;
        }
        try
        {
            ctx.Cancel(ticket);
            ctx.Log.Info($"manual: cancelled {command.OrderId}");
        }
        catch (System.Exception e) { ctx.Log.Error($"manual: cancel failed: {e.Message}"); }
    }

    private static Core.Orders.OrderTicket? Find(IOptionContext ctx, System.Guid id) =>
        ctx.OpenOrders.FirstOrDefault(t => t.OrderId == id);

    /// <summary>
    /// The operator's intent rendered as a real multi-leg combo. Strikes and ratios are carried to the
    /// broker.
    /// </summary>
    private static Core.Orders.Order Build(SubmitOrderCommand command)
    {
        var needsStop = command.Type is Core.Orders.OrderType.Stop or Core.Orders.OrderType.StopLimit;
        // A trigger is required exactly for Stop and StopLimit. A Limit order with a trigger is
        // refused, and so is a StopLimit without one.
        if (needsStop != command.StopTrigger.HasValue)
            throw new System.InvalidOperationException(needsStop
                ? $"{command.Type} requires a StopTrigger, but none was given."
                : $"StopTrigger is only valid for Stop/StopLimit orders, not {command.Type}.");

        var builder = new SpreadBuilder();
        foreach (var leg in command.Legs)
        {
            var contract = new OptionContract(leg.Root, leg.Expiry, leg.Strike, leg.Right, 100m);
            // The sign picks the side. A zero quantity takes the sell branch with a quantity of 0.
            var quantity = System.Math.Abs(leg.SignedQuantity);
            if (leg.SignedQuantity > 0) builder.Buy(contract, quantity);
            else builder.Sell(contract, quantity);
        }
        // A market order ignores NetLimit. Any trigger was already refused above.
        if (command.Type == Core.Orders.OrderType.Market)
        {
            builder.AtMarket();
        }
        else
        {
            if (command.StopTrigger.HasValue)
                builder.StopAtPerOrder(command.StopTrigger.Value);
            // A StopLimit gets both the trigger and the limit.
            if (command.Type != Core.Orders.OrderType.Stop)   // a plain stop carries no limit price
                Price(builder, command.NetLimit);
        }
        // Any TimeInForce other than Gtc becomes a day order.
        return command.TimeInForce == Core.Orders.TimeInForce.Gtc ? builder.Gtc() : builder.Day();
    }

    private static void Price(SpreadBuilder builder, decimal netLimit)
    {
        // Positive net is a debit the trader pays; negative net is a credit received, passed as positive.
        // A zero limit is accepted as a debit at zero rather than being refused.
        if (netLimit < 0m) builder.ForCreditPerOrder(-netLimit);
        else builder.ForDebitPerOrder(netLimit);
    }

    /// <summary>
    /// Only positive quantities get an explicit "+", since negatives print their own minus. For
    /// example: "+1 SPX … / -2 SPX … net -1.25 Day".
    /// </summary>
    private static string Describe(SubmitOrderCommand command) =>
        string.Join(" / ", command.Legs.Select(l =>
            $"{(l.SignedQuantity > 0 ? "+" : "")}{l.SignedQuantity} {l.Root.Symbol} {l.Expiry:yyyy-MM-dd} {l.Strike:0.##}{(l.Right == Right.Put ? "P" : "C")}"))
        + (command.Type == Core.Orders.OrderType.Market ? " market" : $" net {command.NetLimit:0.00}")
        + (command.StopTrigger is { } trig ? $" trigger {trig:0.00}" : "")
        + $" {command.TimeInForce}";
}

/// <summary>Run parameters for <see cref="ManualTrading"/>.</summary>
public sealed class ManualTradingParams
{
    /// <summary>Underlying roots that may be traded.</summary>
    public string[] Roots { get; set; } = new[] { "SPX", "SPXW" };

    /// <summary>Shortest DTE considered.</summary>
    public int MinDte { get; set; } = 0;

    /// <summary>Longest DTE considered. 0DTE is included by default.</summary>
    public int MaxDte { get; set; } = 7;

    /// <summary>Half-width of the chain around spot, as a fraction (0.03 = 3%).</summary>
    public decimal BandPct { get; set; } = 0.03m;
}
