using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Live.InteractiveBrokers.Client;

public interface ITwsClient : IAsyncDisposable
{
    Task ConnectAsync(CancellationToken ct);
    bool IsConnected { get; }

    /// <summary>
    /// reqMarketDataType — switch the feed tier: Live (1), Frozen (2),
    /// Delayed (3) or DelayedFrozen (4).
    /// </summary>
    void SetMarketDataType(IbkrMarketDataType type);

    /// <summary>
    /// reqSecDefOptParams: the option chain parameter sets for an underlying —
    /// expiries, strikes, trading class and multiplier.
    /// </summary>
    Task<IReadOnlyList<OptionParamSet>> ReqSecDefOptParamsAsync(
        string underlyingSymbol, string underlyingSecType, int underlyingConId, CancellationToken ct);

    /// <summary>Resolves a contract to its conId and market rule id.</summary>
    Task<ResolvedContract> ResolveContractAsync(WireContract contract, CancellationToken ct);

    /// <summary>
    /// reqMarketRule — the price-increment bands for a rule id.
    /// </summary>
    Task<MarketRule> ReqMarketRuleAsync(int marketRuleId, CancellationToken ct);

    /// <summary>
    /// The contract definitions matching a partially-specified contract
    /// (reqContractDetails): symbol/secType/exchange plus expiry/strike/right
    /// filters narrow it.
    /// </summary>
    Task<IReadOnlyList<ContractDefinition>> ReqContractDetailsListAsync(
        WireContract contract, CancellationToken ct);

    /// <summary>
    /// reqHistoricalData — historical bars for a contract; an IBKR error
    /// surfaces as an <see cref="IbkrHistoricalDataException"/>.
    /// </summary>
    Task<IReadOnlyList<HistoricalBar>> ReqHistoricalDataAsync(
        HistoricalDataRequest request, CancellationToken ct);

    /// <summary>
    /// The returned int is the reqId: pass it to CancelMktData, and match it against
    /// MarketDataTypeMsg.ReqId to see which feed tier this subscription got.
    /// </summary>
    int ReqMktData(WireContract contract, string genericTickList);
    int ReqMktData(WireContract contract); // quote-only default ""
    void CancelMktData(int reqId);

    /// <summary>
    /// Ids from here are the ones PlaceOrder takes, and CancelOrder later takes the same id
    /// PlaceOrder was given.
    /// </summary>
    int NextOrderId();
    void PlaceOrder(int orderId, WireContract contract, WireOrder order);

    /// <summary>
    /// reqGlobalCancel — a fire-and-forget cancel across all open orders.
    /// No confirmation comes back.
    /// </summary>
    void CancelAllOpenOrders();
    /// <summary>
    /// CancelOrder targets one orderId, so other open orders survive, unlike with
    /// CancelAllOpenOrders.
    /// </summary>
    void CancelOrder(int orderId);

    Task<IReadOnlyList<PositionInfo>> GetPositionsAsync(CancellationToken ct);

    /// <summary>Executions from the last <paramref name="lastNDays"/> days via reqExecutions.</summary>
    Task<IReadOnlyList<ExecDetailMsg>> ReqExecutionsAsync(
        int lastNDays, CancellationToken ct);

    /// <summary>
    /// Open orders across clientIds snapshot (reqAllOpenOrders).
    /// </summary>
    Task<IReadOnlyList<OpenOrderInfo>> GetOpenOrdersAsync(CancellationToken ct);

    /// <summary>
    /// NetLiquidation from reqAccountSummary.
    /// </summary>
    Task<AccountEquity> GetNetLiquidationAsync(CancellationToken ct);

    /// <summary>
    /// reqPnL: subscribes to the daily P&amp;L of an account; the callback
    /// receives each update. The returned IDisposable cancels the subscription.
    /// </summary>
    IDisposable SubscribeDailyPnl(string account, Action<decimal> onDailyPnl);

    event Action<TickUpdate> Tick;
    event Action<TwsError> Error;
    /// <summary>
    /// Negotiated market-data tier per reqId.
    /// </summary>
    event Action<MarketDataTypeMsg> MarketDataType;
    event Action ConnectionClosed;
    event Action<OrderStatusMsg> OrderStatus;
    /// <summary>
    /// ReqExecutionsAsync returns this same ExecDetailMsg type, so recovered fills and pushed fills
    /// can share one handler.
    /// </summary>
    event Action<ExecDetailMsg> ExecDetail;
    event Action<CommissionMsg> Commission;
    /// <summary>
    /// Open order push updates.
    /// </summary>
    event Action<OpenOrderMsg> OpenOrder;
}
