using System;
using System.Collections.Generic;
using System.Linq;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Closes whatever option positions are open, limit first and market after a timeout.
///
/// A position still open once the market closes have timed out is reported as a failure,
/// never assumed closed.
/// </summary>
public sealed class PositionCloser
{
    private enum Stage { NotStarted, Limits, Cancelling, Market }

    private readonly TimeSpan _timeout;
    private Stage _stage;
    private DateTimeOffset _deadline;
    private List<Guid> _orderIds = new();

    /// <summary>Whether the market escalation was entered.</summary>
    public bool Escalated { get; private set; }

    /// <summary>
    /// Ids of the close orders this closer submitted in its latest round.
    /// </summary>
    public IReadOnlyList<Guid> OrderIds => _orderIds;

    public PositionCloser(TimeSpan timeout)
    {
        _timeout = timeout;
    }

    public CloseState Step(IOptionContext ctx)
    {
        // Read on every step, so a position that closes at any stage ends the closer with Flat.
        var open = OpenOptionPositions(ctx);
        if (open.Count == 0)
            return CloseState.Flat;

        switch (_stage)
        {
            case Stage.NotStarted:
                _stage = Stage.Limits;
                _deadline = ctx.Now + _timeout;
                // Limit round: sells at the bid or buys at the ask, for one timeout period.
                _orderIds = SubmitCloses(ctx, open, atMarket: false);
                return CloseState.Working;

            case Stage.Limits:
                if (ctx.Now < _deadline)
                    return CloseState.Working;

                // A submitted order that has not filled by the deadline is not resting; it is
                // ambiguous, and submitting a second one on top of it is how a second fill
                // would appear. Cancel the limits, then escalate only once that is confirmed.
                ctx.Log.Error($"Closing limit(s) unfilled after {_timeout.TotalSeconds:0}s; " +
                              "cancelling before escalating to market.");
                foreach (var id in _orderIds)
                    TryCancel(ctx, id);
                _stage = Stage.Cancelling;
                _deadline = ctx.Now + _timeout;
                return CloseState.Working;

            case Stage.Cancelling:
                // If the limits are still in the book when the second timeout ends, the closer
                // fails rather than place market orders on top of them.
                if (AnyStillOpen(ctx))
                    return ctx.Now < _deadline ? CloseState.Working : CloseState.Failed;

                _stage = Stage.Market;
                Escalated = true;
                _deadline = ctx.Now + _timeout;
                // Re-queried positions are used, so partial fills during the limit round shrink
                // the market orders.
                _orderIds = SubmitCloses(ctx, open, atMarket: true);
                return CloseState.Working;

            default:
                // Market stage: no further orders go out; a position still open at the deadline is
                // reported as Failed.
                return ctx.Now < _deadline ? CloseState.Working : CloseState.Failed;
        }
    }

    public static string Describe(IOptionContext ctx) =>
        string.Join(", ", OpenOptionPositions(ctx).Select(p => $"{p.Instrument.Symbol} x{p.Quantity}"));

    private static List<IPosition> OpenOptionPositions(IOptionContext ctx) =>
        ctx.Portfolio.Positions.Values
            .Where(p => p.IsOpen && p.Instrument is OptionContract)
            .ToList();

    private bool AnyStillOpen(IOptionContext ctx) =>
        ctx.OpenOrders.Any(t => _orderIds.Contains(t.OrderId));

    private static List<Guid> SubmitCloses(IOptionContext ctx, List<IPosition> open, bool atMarket)
    {
        var ids = new List<Guid>();
        foreach (var position in open)
        {
            // The list passed in is already filtered to options; this cast binds the contract
            // typed.
            if (position.Instrument is not OptionContract contract)
                continue;

            var order = BuildClose(ctx, position, contract, atMarket);
            if (order is null)
                continue;

            try
            {
                ids.Add(ctx.Submit(order).OrderId);
            }
            catch (Exception ex)
            {
                ctx.Log.Error($"Close submit failed for {contract.Symbol}: {ex.Message}");
            }
        }
        return ids;
    }

    private static Order? BuildClose(IOptionContext ctx, IPosition position, OptionContract contract, bool atMarket)
    {
        // Positive quantity is long and is sold; negative is short and bought back, both for the
        // absolute size.
        var flattenLong = position.Quantity > 0;
        var size = Math.Abs(position.Quantity);

        var builder = new SpreadBuilder();
        if (flattenLong)
            builder.Sell(contract, size);
        else
            builder.Buy(contract, size);

        if (atMarket)
            return builder.AtMarket().Day();

        var quote = ctx.Chain.Get(contract);
        if (flattenLong)
        {
            if (quote?.Bid is { } bid)
                return builder.ForCredit(bid).Day();
            ctx.Log.Warn($"No bid for {contract.Symbol}; no closing limit this slice.");
            // A position with no quote gets no limit this round and is left for the market round.
            return null;
        }

        if (quote?.Ask is { } ask)
            return builder.ForDebit(ask).Day();
        ctx.Log.Warn($"No ask for {contract.Symbol}; no closing limit this slice.");
        return null;
    }

    internal static void TryCancel(IOptionContext ctx, Guid id)
    {
        var ticket = ctx.OpenOrders.FirstOrDefault(t => t.OrderId == id);
        if (ticket is null)
            return;
        try
        {
            ctx.Cancel(ticket);
        }
        catch (Exception ex)
        {
            ctx.Log.Error($"Cancel failed for {id}: {ex.Message}");
        }
    }
}
