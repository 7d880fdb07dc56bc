using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Strategies;

/// <summary>
/// What an engine, backtest or live, calls on a strategy. Strategies derive from
/// <see cref="StrategyBase{TContext}"/> rather than implement this directly.
/// </summary>
public interface IStrategy
{
    /// <summary>How often OnData runs; read once at the start of a run.</summary>
    Cadence Cadence { get; }

    /// <summary>The daily history the run must carry; asked before the run starts.</summary>
    HistorySpec DefineHistory();

    /// <summary>Once, before the first slice streams.</summary>
    void OnStart(IStrategyContext ctx);

    /// <summary>On the first slice of each trading day, after the day's history is in place.</summary>
    void OnDayStart(IStrategyContext ctx);

    /// <summary>Each time the cadence comes due.</summary>
    void OnData(IStrategyContext ctx);

    /// <summary>After each fill has been applied to the portfolio.</summary>
    void OnFill(IStrategyContext ctx, Fill fill);

    /// <summary>After each status change of an order.</summary>
    void OnOrderStatus(IStrategyContext ctx, OrderStatusUpdate update);

    /// <summary>After an assignment before expiry; the answer says whether to go on.</summary>
    AssignmentAction OnAssignment(IStrategyContext ctx, AssignmentNotice notice);

    /// <summary>Once, after the stream ends, unless the run halted or failed.</summary>
    void OnEnd(IStrategyContext ctx);
}

/// <summary>
/// The base a strategy derives from, its hooks typed to the context it runs with. A hook left
/// alone does nothing: no cadence, no history, and an assignment before expiry halts and flattens.
/// </summary>
public abstract class StrategyBase<TContext> : IStrategy where TContext : IStrategyContext
{
    public virtual Cadence Cadence => Cadence.None;
    public virtual HistorySpec DefineHistory() => HistorySpec.None;
    public virtual void OnStart(TContext ctx) { }
    public virtual void OnDayStart(TContext ctx) { }
    public virtual void OnData(TContext ctx) { }
    public virtual void OnFill(TContext ctx, Fill fill) { }
    public virtual void OnOrderStatus(TContext ctx, OrderStatusUpdate update) { }
    public virtual AssignmentAction OnAssignment(TContext ctx, AssignmentNotice notice) => AssignmentAction.HaltAndFlatten;
    public virtual void OnEnd(TContext ctx) { }

    void IStrategy.OnStart(IStrategyContext ctx) => OnStart((TContext)ctx);
    void IStrategy.OnDayStart(IStrategyContext ctx) => OnDayStart((TContext)ctx);
    void IStrategy.OnData(IStrategyContext ctx) => OnData((TContext)ctx);
    void IStrategy.OnFill(IStrategyContext ctx, Fill fill) => OnFill((TContext)ctx, fill);
    void IStrategy.OnOrderStatus(IStrategyContext ctx, OrderStatusUpdate update) => OnOrderStatus((TContext)ctx, update);
    AssignmentAction IStrategy.OnAssignment(IStrategyContext ctx, AssignmentNotice notice) => OnAssignment((TContext)ctx, notice);
    void IStrategy.OnEnd(IStrategyContext ctx) => OnEnd((TContext)ctx);
}
