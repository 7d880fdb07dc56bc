using ElsaLor.Backtesting.Plots;
using ElsaLor.Backtesting.Results;
using ElsaLor.Contracts;
using ElsaLor.Core.Execution;
using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Live;

/// <summary>
/// Projects runner domain objects onto wire records. The
/// serialise-once extraction projection (DESIGN.md §22.5) applied to
/// the live run: where <c>ExtractionResult.ToDto</c> maps analyses to
/// records, this maps the run's objects the same way — one direction,
/// flat.
/// </summary>
/// <remarks>
/// A spread's legs become separate rows with shared <c>OrderId</c>
/// and <c>TimeUtc</c>, which is exactly the viewer's one-join
/// equality (DESIGN.md §20.6).
/// </remarks>
public static class RunEventMapping
{
    /// <summary>
    /// A settled fill as the wire row the viewer's one-join equality
    /// reads.
    /// </summary>
    /// <remarks>
    /// <paramref name="seq"/> is the live driver's numbering, one per
    /// execution report rather than one per settled fill, because one
    /// arriving fill can settle more than one. The gaps that leaves
    /// never reach the viewer — the bus's cursor is what it resumes
    /// from.
    /// </remarks>
    public static FillEvent Fill(Fill fill, int seq) => new(
        OrderId: fill.OrderId.ToString(),
        Time: fill.Time.ToString("o"),
        NetPrice: fill.NetPrice,
        Commission: fill.Commission,
        Legs: fill.Legs.Select(l => new FillLegDto(
            Symbol(l.Instrument), l.SignedQuantity, l.Price,
            l.Instrument.Multiplier, null)).ToList(),
        Seq: seq,
        Origin: fill.Origin.WireName());

    /// <summary>
    /// A broker execution as the wire row
    /// <see cref="Contracts.EventTypes.Execution"/> declares.
    /// </summary>
    /// <remarks>
    /// Deliberately its own event and not a disguise as
    /// <see cref="Contracts.EventTypes.Fill"/>: the viewer's one-join
    /// equality is between a run's *own* fills, and an unmatched
    /// execution walking into that table would ghost a row that exists
    /// in no run.
    /// </remarks>
    public static ExecutionEvent Execution(BrokerExecution execution) => new(
        BrokerExecutionId: execution.BrokerExecutionId,
        BrokerOrderId: execution.BrokerOrderId,
        OrderId: execution.OrderId.ToString(),
        Symbol: execution.Symbol,
        Side: execution.Side == ExecutionSide.Buy ? "buy" : "sell",
        Quantity: execution.Quantity,
        Price: execution.Price,
        Commission: execution.Commission,
        BrokerTime: execution.BrokerTime,
        RecordedAt: execution.RecordedAt.ToString("o"));

    /// <summary>
    /// The runner's realized result as the wire record the recorder
    /// stores and the viewer reads with extraction results.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every field is something the run computed and
    /// <see cref="Contracts.EventTypes.Result"/> already carried, so
    /// the viewer's strategy view can put a realized summary beside a
    /// backtest's envelope without inventing a vocabulary. It stops at
    /// realized: the curve statistics stay unset (DESIGN.md §24.3).
    /// The fill-to-trade links ride along because the run extracts
    /// trades offline, exactly as a finished backtest does.
    /// </para>
    /// <para>
    /// <c>mode</c> is the literal <c>"live"</c>: one live session per
    /// store, so there is never a selection to make
    /// (DESIGN.md §20.2).
    /// </para>
    /// </remarks>
    public static ResultEvent LiveResult(
        decimal startingCapital,
        decimal realizedPnl,
        IReadOnlyList<Fill> fills,
        IReadOnlyList<EquityPoint> equityCurve)
    {
        // The same trade extraction a finished backtest runs.
        TradeExtraction extraction = TradeExtractor.Extract(fills);
        // Each entry keys a fill and leg pair to the trade sequence the extraction gave it.
        // Flattening them into one link row per pair lets the viewer tie a leg row of a FillEvent
        // back to its extracted trade without re-running the extraction.
        var links = extraction.LegTradeSeq
            .Select(kv => new FillTradeLinkDto(kv.Key.Fill, kv.Key.Leg, kv.Value))
            .ToList();

        // The one realized computation, shared with the offline
        // reduction — this event exists to carry those fields to the
        // store, not to be their third implementation.
        BacktestResult m = BacktestMetrics.Compute(equityCurve, fills, startingCapital);

        // A flat record, serialise-once as every other projection
        // here: the four totals, then the ratios, then the extreme
        // averages the reduction keeps; the gated curve statistics
        // stay null because a live run has none to state.
        return new ResultEvent(
            Mode: "live",
            Summary: new ResultSummaryDto(
                StartingCapital: startingCapital,
                EndingEquity: startingCapital + realizedPnl,
                TotalPnl: realizedPnl,
                MaxDrawdown: m.MaxDrawdown,
                Sharpe: m.Sharpe,
                Sortino: m.Sortino,
                WinRate: m.WinRate,
                ProfitFactor: ProfitFactorSentinel.Encode(m.ProfitFactor),
                TradeCount: extraction.Positions.Count,
                TotalReturn: startingCapital > 0 ? (double)(realizedPnl / startingCapital) : null,
                Cagr: null, Calmar: null, Exposure: null,
                Expectancy: m.Expectancy,
                AverageWin: m.AverageWin,
                AverageLoss: m.AverageLoss,
                LargestWin: m.LargestWin,
                LargestLoss: m.LargestLoss,
                PeakMargin: 0m,
                AverageMargin: 0m,
                MarginUtilization: null,
                RejectedOrders: 0,
                MarginDaysSkipped: 0,
                TotalCommission: m.TotalCommission,
                TotalSlippage: 0m,
                CapitalRaisedFrom: null),
            ArtifactsDir: "",
            TradeLinks: links);
    }

    /// <summary>
    /// One snapshot as a wire event, with the setup and health the
    /// caller already computed.
    /// </summary>
    public static SnapshotEvent Snapshot(
        LiveSnapshot snapshot, LiveSetupDto setup, BrokerHealthDto health) => new(
        At: snapshot.At.ToString("o"),
        Setup: setup,
        Health: health,
        Spot: snapshot.Spot,
        Positions: snapshot.Positions.Select(p => new LivePositionDto(
            Symbol(p.Position.Instrument), p.Position.Quantity,
            p.Position.AveragePrice, p.Mark, p.UnrealizedPnl,
            p.Position.Instrument.Multiplier)).ToList(),
        Orders: snapshot.Orders.Select(o => new LiveOrderDto(
            o.Order.Id.ToString(), o.Status.ToString(), o.Order.Type.ToString(),
            o.Order.TimeInForce.ToString(), o.Order.NetLimit, o.Order.StopTrigger,
            o.Order.Legs.Select(l => new OrderLegDto(
                Symbol(l.Instrument), l.SignedQuantity, l.Instrument.Multiplier)).ToList()))
            .ToList(),
        Pnl: new LivePnlDto(
            snapshot.RealizedPnl, snapshot.UnrealizedPnl, snapshot.Equity,
            snapshot.FillCount, snapshot.MarksComplete, snapshot.MarginRequirement));

    /// <summary>
    /// An engine instrument as the wire string: the OSI form for an
    /// option, the bare symbol for anything else, so a run's artifacts
    /// and its stream agree on how a contract is named.
    /// </summary>
    public static string Symbol(IInstrument instrument) => instrument is OptionContract option
        ? OccSymbol.Compact(option)
        : instrument.Symbol;

    /// <summary>
    /// One broker sample as a wire event on its series.
    /// </summary>
    public static PlotEvent Plot(string series, int ordinal, PlotSample sample) => new(
        Series: series,
        Ordinal: ordinal,
        Samples: [new PlotPointDto(sample.At, sample.Value)]);

    /// <summary>
    /// One spot reading as an underlying sample on the <c>"live"</c>
    /// cadence (DESIGN.md §21).
    /// </summary>
    public static UnderlyingEvent Underlying(string symbol, DateTimeOffset at, decimal price) => new(
        Symbol: symbol,
        Source: "live",
        Samples: [new UnderlyingSampleDto(at, price)]);

    /// <summary>
    /// A driver-side alert on the wire. A fault is <c>"fault"</c>;
    /// every other reason is <c>"halt"</c>. The driver does not route
    /// lag to the bus — lag is a continuous level, and the staleness
    /// the face reads is stream *silence*.
    /// </summary>
    public static LiveAlertEvent Alert(LiveAlert alert) => new(
        Reason: alert.Reason == LiveAlertReason.Fault ? "fault" : "halt",
        Message: alert.Message,
        OpenPositions: alert.OpenPositions,
        WorkingOrders: alert.WorkingOrders);
}
