using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using ElsaLor.Contracts;
using ElsaLor.Ibkr.Wire;
using ElsaLor.Ibkr.Wire.Dtos;
using ElsaLor.Ibkr.Wire.Encoders;
using ElsaLor.Options;

namespace ElsaLor.Live.InteractiveBrokers.Client;

/// <summary>
/// The application client over the owned IBKR wire protocol. It sits directly above
/// <see cref="TwsWireConnection"/> and owns the client-side protocol machine: sequential request
/// ids, order ids seeded from the server's nextValidId, the login confirmation, correlation of each
/// response to its request, and routing of unsolicited messages. The wire does framing and decoding;
/// this class consumes the decoded messages.
/// </summary>
public sealed class TwsClient : ITwsClient, IAsyncDisposable
{
    /// <summary>
    /// How long we wait, after the handshake, for the gateway to confirm the connection with nextValidId.
    /// </summary>
    /// <remarks>
    /// The gateway sends nextValidId only once it has accepted the login, which can come noticeably
    /// later than the handshake itself.
    /// </remarks>
    internal static readonly TimeSpan ConnectConfirmationWindow = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Sentinel request id for event subscriptions that have no in-flight request, so a
    /// reconciliation, market-data-mode or PnL event can never be misrouted to a pending one.
    /// </summary>
    private const int NoRequestId = -1;

    /// <summary>
    /// IB error code for "not connected" — returned when a request is issued before the handshake
    /// has completed or after the connection has been lost.
    /// </summary>
    private const int NotConnectedCode = 504;

    private readonly string _host;
    private readonly int _port;
    private readonly int _clientId;
    private readonly TimeProvider _clock;

    /// <summary>
    /// The TWS wire-protocol session over the socket, or null when not connected. A connect replaces
    /// it on one task while request methods read it from other threads, so every access goes through
    /// <see cref="System.Threading.Volatile"/>.
    /// </summary>
    private TwsWireConnection? _connection;

    private int _nextReqId;
    private int _orderIdSeed;
    private volatile bool _disposed;
    private int _execReqId = NoRequestId;
    private int _summaryReqId = NoRequestId;
    private int _pnlReqId = NoRequestId;
    internal const int RequestIdBase = 1_000_000;

    /// <summary>
    /// The request id a PnL subscription was opened on, so its teardown can tell whether the
    /// subscription it is undoing is still the current one (a re-open may have superseded it).
    /// </summary>
    internal int PnlReqId => _pnlReqId;

    // Position query (single outstanding request).
    private TaskCompletionSource<List<PositionInfo>>? _positionsPending;
    private List<PositionInfo>? _positionsAccum;

    // Execution query (single outstanding request).
    private TaskCompletionSource<List<ExecDetailMsg>>? _execPending;
    private List<ExecDetailMsg>? _execAccum;

    // Open-order query (single outstanding request).
    private TaskCompletionSource<List<OpenOrderInfo>>? _openOrdersPending;
    private List<OpenOrderInfo>? _openOrdersAccum;

    // Account-summary query (single outstanding request).
    private TaskCompletionSource<List<(string Account, string Value, string Currency)>>? _summaryPending;
    private List<(string Account, string Value, string Currency)>? _summaryAccum;

    // Serialises request frames onto the wire.
    private readonly object _sendGate = new();

    // Guards the gateway errors recorded during a connect, which the reader adds to while the
    // connecting task reads them.
    private readonly object _connectGate = new();
    private TaskCompletionSource<int> _connected =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Errors the gateway reported since the connect started; quoted when the connect fails.
    private List<TwsError>? _connectErrors;

    // Pending request correlators.

    private readonly ConcurrentDictionary<int, TaskCompletionSource<List<OptionParamSet>>>
        _secDefPending = new();

    private readonly ConcurrentDictionary<int, List<OptionParamSet>>
        _secDefAccum = new();

    private readonly ConcurrentDictionary<int, TaskCompletionSource<ResolvedContract>>
        _conIdPending = new();

    private readonly ConcurrentDictionary<int, TaskCompletionSource<MarketRule>>
        _marketRulePending = new();

    private readonly ConcurrentDictionary<int, TaskCompletionSource<List<ContractDefinition>>>
        _detailsPending = new();

    private readonly ConcurrentDictionary<int, List<ContractDefinition>>
        _detailsAccum = new();

    private readonly ConcurrentDictionary<int, TaskCompletionSource<List<HistoricalBar>>>
        _historyPending = new();

    private readonly ConcurrentDictionary<int, List<HistoricalBar>>
        _historyAccum = new();

    // Unsolicited event subscriptions.
    private Action<decimal>? _onDailyPnl;

    /// <summary>
    /// Whether the wire connection is open. False when not connected or after the connection was lost.
    /// </summary>
    public bool IsConnected => Volatile.Read(ref _connection)?.IsConnected ?? false;

    public event Action<TickUpdate>? Tick;
    public event Action<TwsError>? Error;
    public event Action<MarketDataTypeMsg>? MarketDataType;
    public event Action? ConnectionClosed;
    public event Action<OrderStatusMsg>? OrderStatus;
    public event Action<ExecDetailMsg>? ExecDetail;
    public event Action<CommissionMsg>? Commission;
    public event Action<OpenOrderMsg>? OpenOrder;

    public TwsClient(IbkrConnectionOptions options, TimeProvider? clock = null)
    {
        _host = options.Host;
        _port = options.Port;
        _clientId = options.ClientId;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Connects the socket and runs the protocol handshake, completing only once the gateway has
    /// confirmed the connection with nextValidId.
    /// </summary>
    /// <remarks>
    /// Connecting a socket is not the same as connecting to the API: the gateway may accept the socket
    /// and still refuse the login, for example when the client id is already in use. The gateway answers
    /// every successful API login with <c>nextValidId</c>, so the connect waits for it. The wait ends with:
    ///   - nextValidId -> connected;
    ///   - the connection closing before it -> failure, quoting any errors the gateway reported;
    ///   - the confirmation window expiring -> failure;
    ///   - the caller cancelling.
    /// </remarks>
    public async Task ConnectAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsConnected) return;

        // A fresh latch per attempt, so a retried connect waits on its own confirmation rather than
        // inheriting a dead one from the attempt before it.
        _connected = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_connectGate) _connectErrors = [];

        // A previous connection must not leak its socket reader. It is detached before it is
        // disposed: disposing fires Closed, and its handler would fail the latch the new connect
        // is waiting on.
        TwsWireConnection? previous = Volatile.Read(ref _connection);
        // Cleared before the old connection is disposed, so request methods on other threads see
        // "not connected" rather than sending on a connection being torn down.
        Volatile.Write(ref _connection, null);
        if (previous is not null)
            await DetachAndDisposeAsync(previous).ConfigureAwait(false);

        var connection = new TwsWireConnection(_host, _port);
        connection.MessageReceived += OnMessage;
        connection.Faulted += OnFaulted;
        connection.Closed += OnClosed;

        try
        {
            await connection.ConnectAsync(_clientId, ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            await DetachAndDisposeAsync(connection).ConfigureAwait(false);
            // Cancellation stays cancellation; anything else becomes a connection failure.
            if (e is OperationCanceledException) throw;
            throw new InvalidOperationException(
                $"Failed to connect to IB gateway at {_host}:{_port}: {e.Message}", e);
        }

        // Published only after the socket handshake succeeds; until then Send reports code 504
        // instead of writing to a half-open connection.
        Volatile.Write(ref _connection, connection);
        // Not configured with ConfigureAwait(false), unlike the awaits above, so the caller's
        // context resumes the connect.
        try
        {
            await AwaitConnectionAsync(ct);
        }
        catch
        {
            // An unconfirmed connection is withdrawn, so a retried connect starts afresh.
            Interlocked.CompareExchange(ref _connection, null, connection);
            await DetachAndDisposeAsync(connection).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Removes the transient connection's handlers and then disposes it. Used when a connection
    /// is replaced so its reader cannot later fail the fresh connect.
    /// </summary>
    private async ValueTask DetachAndDisposeAsync(TwsWireConnection connection)
    {
        connection.MessageReceived -= OnMessage;
        connection.Faulted -= OnFaulted;
        connection.Closed -= OnClosed;
        await connection.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Bounded wait for the gateway's confirming nextValidId; returns the id it carried.
    /// </summary>
    internal async Task<int> AwaitConnectionAsync(CancellationToken ct)
    {
        // Keeps error recording on when this is called without ConnectAsync having reset the list.
        lock (_connectGate) _connectErrors ??= [];

        // The wait is capped, so an accepted TCP connection still fails loudly instead of reporting a
        // connected client that no request can ever reach.
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            var expired = Task.Delay(ConnectConfirmationWindow, _clock, attempt.Token);

            // A caller cancellation cancels the confirmation latch itself.
            await using (ct.Register(() => _connected.TrySetCanceled(ct)))
            {
                // WhenAny never throws, so a faulted or cancelled latch still reaches the checks
                // below and is rethrown by the await of the latch itself.
                var confirmed = await Task.WhenAny(_connected.Task, expired).ConfigureAwait(false);

                // A caller cancellation is not a connect timeout.
                ct.ThrowIfCancellationRequested();
                // Only the timer won: the gateway accepted the socket but never confirmed the
                // login within the window.
                if (!ReferenceEquals(confirmed, _connected.Task))
                    throw NotConnected(
                        $"did not confirm the connection within {ConnectConfirmationWindow.TotalSeconds:0}s");

                return await _connected.Task.ConfigureAwait(false);
            }
        }
        finally
        {
            // The timer must not outlive the wait.
            await attempt.CancelAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The connect outcome to report: the gateway's own errors, recorded as they arrived, quoted when
    /// any did. <paramref name="what"/> names the outcome the caller is reporting. Builds the exception
    /// rather than throwing it, because some callers store it into a completion source.
    /// </summary>
    private InvalidOperationException NotConnected(string what)
    {
        string terminal;
        lock (_connectGate)
        {
            // Snapshot taken under the lock, because the reader thread may still be appending
            // gateway errors while the message is built.
            terminal = _connectErrors is { Count: > 0 }
                ? " The gateway reported: " + string.Join("; ",
                      _connectErrors.Select(e => $"IB {e.Code}: {e.Message}")) + "."
                : "";
        }
        return new InvalidOperationException(
            $"IB gateway at {_host}:{_port} (clientId {_clientId}) {what}.{terminal} " +
            "The socket opened but no nextValidId arrived. Check the gateway is running with its API enabled and that the client id is free.");
    }

    /// <summary>
    /// Maps the gateway's wire market-data-type code onto IBKR's typed mode. Returns null for a code
    /// the enum does not define, so an unknown mode cannot be cast into an undefined value.
    /// </summary>
    internal static IbkrMarketDataType? MarketDataTypeFromWire(int code)
        => Enum.IsDefined(typeof(IbkrMarketDataType), code) ? (IbkrMarketDataType)code : null;

    public void SetMarketDataType(IbkrMarketDataType type)
        => Send(TwsRequestEncoder.ReqMarketDataType((int)type));

    public async Task<IReadOnlyList<OptionParamSet>> ReqSecDefOptParamsAsync(
        string underlyingSymbol, string underlyingSecType, int underlyingConId, CancellationToken ct)
    {
        var reqId = NextId();
        var tcs = new TaskCompletionSource<List<OptionParamSet>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completion source and accumulator are registered before the frame is sent, so a reply
        // that arrives at once still finds somewhere to land.
        _secDefPending[reqId] = tcs;
        _secDefAccum[reqId] = [];

        // The empty string is passed for the futures/options exchange argument of the request.
        Send(TwsContractRequestEncoder.ReqSecDefOptParams(
            reqId, underlyingSymbol, "", underlyingSecType, underlyingConId));

        // Unlike historical data, a cancelled wait here leaves the entries in both maps; they are
        // removed only by the end frame, an error for this id, or disposal.
        return await AwaitWithCancellation(tcs.Task, ct);
    }

    public Task<ResolvedContract> ResolveContractAsync(WireContract contract, CancellationToken ct)
    {
        var reqId = NextId();
        var tcs = new TaskCompletionSource<ResolvedContract>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Completed by the first contract-data frame for this id, and removed then, so any further
        // frames for the same request settle nothing here.
        _conIdPending[reqId] = tcs;

        Send(TwsContractRequestEncoder.ReqContractDetails(reqId, contract));
        return AwaitWithCancellation(tcs.Task, ct);
    }

    /// <inheritdoc />
    public Task<MarketRule> ReqMarketRuleAsync(int marketRuleId, CancellationToken ct)
    {
        // The gateway answers marketRule() keyed by the marketRuleId, not by a request id, so the
        // id names the request. Concurrent asks for the same rule share one completion source.
        var tcs = _marketRulePending.GetOrAdd(marketRuleId, _ =>
            new TaskCompletionSource<MarketRule>(TaskCreationOptions.RunContinuationsAsynchronously));

        Send(TwsRequestEncoder.ReqMarketRule(marketRuleId));
        return AwaitWithCancellation(tcs.Task, ct);
    }

    public async Task<IReadOnlyList<ContractDefinition>> ReqContractDetailsListAsync(
        WireContract contract, CancellationToken ct)
    {
        var reqId = NextId();
        var tcs = new TaskCompletionSource<List<ContractDefinition>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _detailsPending[reqId] = tcs;
        _detailsAccum[reqId] = [];

        Send(TwsContractRequestEncoder.ReqContractDetails(reqId, contract));
        return await AwaitWithCancellation(tcs.Task, ct);
    }

    public int ReqMktData(WireContract contract)
        => ReqMktData(contract, "");

    public int ReqMktData(WireContract contract, string genericTickList)
    {
        var reqId = NextId();
        // The two false arguments ask for a streaming subscription rather than a snapshot; ticks
        // for this id arrive through the Tick event until CancelMktData is called with it.
        Send(TwsContractRequestEncoder.ReqMktData(reqId, contract, genericTickList, false, false));
        return reqId;
    }

    public async Task<IReadOnlyList<HistoricalBar>> ReqHistoricalDataAsync(
        HistoricalDataRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);

        var reqId = NextId();
        var tcs = new TaskCompletionSource<List<HistoricalBar>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _historyPending[reqId] = tcs;
        _historyAccum[reqId] = [];

        Send(TwsHistoricalDataEncoder.ReqHistoricalData(
            reqId, request.Contract, request.EndDateTime, request.BarSize,
            request.Duration, request.UseRth, request.WhatToShow, request.FormatDate,
            // One-shot request; no streaming updates.
            keepUpToDate: false));

        try
        {
            return await AwaitWithCancellation(tcs.Task, ct);
        }
        catch (OperationCanceledException)
        {
            // A request the caller gave up on must not sit pending forever if a response frame
            // for it is still in flight. Removing both the completion source and the accumulator
            // makes a late frame unroutable, so it is simply dropped.
            //
            // Only the path that actually removed the request asks the gateway to cancel it.
            if (_historyPending.TryRemove(reqId, out _))
            {
                _historyAccum.TryRemove(reqId, out _);
                // Skipped when disconnected, where Send would only raise a 504 error for a request
                // the gateway no longer holds.
                if (IsConnected) Send(TwsHistoricalDataEncoder.CancelHistoricalData(reqId));
            }
            throw;
        }
    }

    public void CancelMktData(int reqId)
        => Send(TwsRequestEncoder.CancelMktData(reqId));

    public int NextOrderId() => Interlocked.Increment(ref _orderIdSeed);

    public void PlaceOrder(int orderId, WireContract contract, WireOrder order)
        => Send(TwsPlaceOrderEncoder.PlaceOrder(orderId, contract, order));

    public void CancelOrder(int orderId)
        => Send(TwsRequestEncoder.CancelOrder(orderId));

    public void CancelAllOpenOrders()
        => Send(TwsRequestEncoder.ReqGlobalCancel());

    public Task<IReadOnlyList<PositionInfo>> GetPositionsAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<List<PositionInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The accumulator is installed before the completion source, so the end frame never finds
        // a pending query without its list. A second call replaces both and orphans the earlier
        // caller's completion source.
        _positionsAccum = [];
        _positionsPending = tcs;
        Send(TwsRequestEncoder.ReqPositions());
        return AwaitPositions(tcs.Task, ct);
    }

    private async Task<IReadOnlyList<PositionInfo>> AwaitPositions(
        Task<List<PositionInfo>> task, CancellationToken ct)
    {
        try
        {
            return await AwaitWithCancellation(task, ct);
        }
        finally
        {
            // A positions request keeps streaming updates until cancelled, so the cancel is sent
            // however the wait ends, including on caller cancellation.
            Send(TwsRequestEncoder.CancelPositions());
            _positionsPending = null;
            _positionsAccum = null;
        }
    }

    public Task<IReadOnlyList<ExecDetailMsg>> ReqExecutionsAsync(int lastNDays, CancellationToken ct)
    {
        var reqId = NextId();
        var tcs = new TaskCompletionSource<List<ExecDetailMsg>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The request id is stored last; until then execution frames cannot match _execReqId and
        // are raised only as events.
        _execAccum = [];
        _execPending = tcs;
        _execReqId = reqId;
        Send(TwsRequestEncoder.ReqExecutions(reqId, lastNDays));
        return AwaitExecutions(tcs.Task, ct);
    }

    private async Task<IReadOnlyList<ExecDetailMsg>> AwaitExecutions(
        Task<List<ExecDetailMsg>> task, CancellationToken ct)
    {
        try
        {
            return await AwaitWithCancellation(task, ct);
        }
        finally
        {
            _execPending = null;
            _execAccum = null;
            // Reset to the sentinel so later fills tagged -1 are not taken for this query; -1 is
            // also the value live fills carry, which is why the sentinel cannot be a valid request
            // id.
            _execReqId = NoRequestId;
        }
    }

    public Task<IReadOnlyList<OpenOrderInfo>> GetOpenOrdersAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<List<OpenOrderInfo>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _openOrdersAccum = [];
        _openOrdersPending = tcs;
        Send(TwsRequestEncoder.ReqAllOpenOrders());
        return AwaitOpenOrders(tcs.Task, ct);
    }

    private async Task<IReadOnlyList<OpenOrderInfo>> AwaitOpenOrders(
        Task<List<OpenOrderInfo>> task, CancellationToken ct)
    {
        try
        {
            return await AwaitWithCancellation(task, ct);
        }
        finally
        {
            _openOrdersPending = null;
            _openOrdersAccum = null;
        }
    }

    public Task<AccountEquity> GetNetLiquidationAsync(CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<List<(string, string, string)>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _summaryAccum = [];
        _summaryPending = tcs;
        // NextId starts above RequestIdBase, so the request id can never equal the -1 sentinel
        // that marks no query.
        _summaryReqId = NextId();
        Send(TwsRequestEncoder.ReqAccountSummary(_summaryReqId, "All", NetLiquidationTag));
        return AwaitNetLiquidation(tcs.Task, ct);
    }

    private async Task<AccountEquity> AwaitNetLiquidation(
        Task<List<(string Account, string Value, string Currency)>> task, CancellationToken ct)
    {
        // Captured before the await, because a later GetNetLiquidationAsync call may overwrite
        // _summaryReqId, and the cancel must name this request.
        var reqId = _summaryReqId;
        try
        {
            var rows = await AwaitWithCancellation(task, ct);
            return SelectNetLiquidation(rows);
        }
        finally
        {
            // Account summary is a subscription that keeps sending updates, so it is cancelled
            // even when the wait failed or was cancelled.
            Send(TwsRequestEncoder.CancelAccountSummary(reqId));
            _summaryPending = null;
            _summaryAccum = null;
            _summaryReqId = NoRequestId;
        }
    }

    private const string NetLiquidationTag = "NetLiquidation";

    public IDisposable SubscribeDailyPnl(string account, Action<decimal> onDailyPnl)
    {
        // The request id is stored before the frame is sent, so OnPnl accepts the first reply; any
        // earlier subscription's frames are ignored from this point on.
        _pnlReqId = NextId();
        _onDailyPnl = onDailyPnl;
        Send(TwsRequestEncoder.ReqPnL(_pnlReqId, account, string.Empty));
        // Captured so that disposing an older subscription cancels its own request id, not the
        // current one.
        var reqId = _pnlReqId;

        return new PnlSubscription(() =>
        {
            // Clears the shared handler only while this subscription is still the current one,
            // so a newer subscription keeps receiving updates.
            if (reqId == _pnlReqId) _onDailyPnl = null;
            Send(TwsRequestEncoder.CancelPnL(reqId));
        });
    }

    internal static AccountEquity SelectNetLiquidation(
        IReadOnlyList<(string Account, string Value, string Currency)> rows)
    {
        if (rows.Count == 0)
            throw new InvalidOperationException(
                "IBKR returned no NetLiquidation for the account. Check the gateway is logged in.");

        // Distinct accounts: with the "All" group the gateway can report one row per account, and
        // the single equity figure would be ambiguous.
        var accounts = rows.Select(r => r.Account).Distinct().ToList();
        if (accounts.Count > 1)
            throw new InvalidOperationException(
                "IBKR returned NetLiquidation for more than one account (" +
                string.Join(", ", accounts) + "). " +
                "A broker account must map to exactly one IBKR account.");

        var (account, value, currency) = rows[0];

        // NumberStyles.Any with the invariant culture accepts exponents, thousands separators and
        // a currency symbol. For example, "1,234.5" parses as 1234.5.
        if (!decimal.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var equity))
            throw new InvalidOperationException(
                $"IBKR returned an unparseable NetLiquidation '{value}'.");

        // Zero or negative equity is rejected here, not passed on as a value.
        if (equity <= 0m)
            throw new InvalidOperationException(
                $"IBKR returned a NetLiquidation of {equity}; it must be positive.");

        return new AccountEquity(account, equity, currency);
    }

    internal static PositionInfo PositionFromWire(string account, WireContract c, decimal pos, double avgCost) =>
        new PositionInfo(
            account, c.ConId, c.SecType ?? "", c.Symbol ?? "",
            c.TradingClass ?? "", c.LastTradeDateOrContractMonth ?? "",
            c.Strike, c.Right ?? "", c.Currency ?? "", pos, avgCost);

    /// <summary>
    /// Routes one decoded wire message to the state it belongs to. The client-side protocol
    /// machine: completes the connection latch on nextValidId, accumulates request responses
    /// under their request id, and fans unsolicited messages out as events.
    /// </summary>
    /// <remarks>
    /// <paramref name="message"/> is typed <c>object</c> because the connection raises
    /// <see cref="TwsWireConnection.MessageReceived"/> with whatever the decoder produced. A message
    /// with no current consumer is dropped by design.
    /// </remarks>
    internal void OnMessage(object message)
    {
        switch (message)
        {
            case NextValidIdMessage nextValidId:
                OnNextValidId(nextValidId.OrderId);
                break;

            case ErrorMessage err:
                OnErrorMessage(err.Id, err.Code, err.Message, err.AdvancedOrderRejectJson);
                break;

            case TickPriceMessage tickPrice:
                OnTickPrice(tickPrice);
                break;

            case TickSizeMessage tickSize:
                OnTickSize(tickSize.ReqId, tickSize.Field, tickSize.Size);
                break;

            case TickOptionComputationMessage tickOption:
                OnTickOptionComputation(tickOption);
                break;

            case MarketDataTypeMessage marketDataType:
                OnMarketDataType(marketDataType.ReqId, marketDataType.Type);
                break;

            // Order status streams over the connection unsolicited.
            case OrderStatusMessage orderStatus:
                OrderStatus?.Invoke(new OrderStatusMsg(
                    orderStatus.OrderId, orderStatus.Status, orderStatus.Filled,
                    orderStatus.Remaining, orderStatus.AvgFillPrice));
                break;

            // Open orders can arrive unsolicited too, so a query may not be outstanding; the end
            // frame settles the query when one is.
            case OpenOrderMessage openOrder:
                OnOpenOrder(openOrder);
                break;

            case OpenOrderEndMessage:
                // An end frame with no query outstanding is ignored; the "?? []" covers an end
                // frame arriving in the window where the completion source is set but the list is
                // not.
                _openOrdersPending?.TrySetResult(_openOrdersAccum ?? []);
                break;

            case ExecutionDataMessage execData:
                var fill = new ExecDetailMsg(
                    execData.Execution.OrderId, execData.Execution.ExecId, execData.Contract.ConId,
                    execData.Execution.Side, execData.Execution.Shares, execData.Execution.Price,
                    execData.Execution.Time, execData.Contract);
                // Live fills arrive with no request outstanding (requestId -1), so only a fill
                // answering the current query is accumulated; every fill is raised as an event.
                if (execData.ReqId == _execReqId) _execAccum?.Add(fill);
                ExecDetail?.Invoke(fill);
                break;

            case ExecutionDataEndMessage execEnd:
                if (execEnd.ReqId == _execReqId)
                    _execPending?.TrySetResult(_execAccum ?? []);
                break;

            case CommissionReportMessage commission:
                Commission?.Invoke(new CommissionMsg(commission.ExecId, commission.CommissionAndFees));
                break;

            case PositionMessage position:
                // Positions carry no request id, so every position frame goes into whichever query
                // is open; with none open it is dropped.
                _positionsAccum?.Add(PositionFromWire(
                    position.Account, position.Contract, position.Position, position.AvgCost));
                break;

            case PositionEndMessage:
                _positionsPending?.TrySetResult(_positionsAccum ?? []);
                break;

            case AccountSummaryMessage summary:
                OnAccountSummary(summary);
                break;

            case AccountSummaryEndMessage:
                _summaryPending?.TrySetResult(_summaryAccum ?? []);
                break;

            case PnlMessage pnl:
                OnPnl(pnl.ReqId, pnl.DailyPnL);
                break;

            case MarketRuleMessage marketRule:
                OnMarketRule(marketRule);
                break;

            case ContractDataMessage contractData:
                OnContractData(contractData);
                break;

            case ContractDataEndMessage contractDataEnd:
                OnContractDataEnd(contractDataEnd.ReqId);
                break;

            case SecDefOptParamsMessage secDefOptParams:
                OnSecDefOptParams(secDefOptParams);
                break;

            case SecDefOptParamsEndMessage secDefOptParamsEnd:
                OnSecDefOptParamsEnd(secDefOptParamsEnd.ReqId);
                break;

            case HistoricalDataMessage historicalData:
                OnHistoricalData(historicalData);
                break;

            case HistoricalDataEndMessage historicalDataEnd:
                OnHistoricalDataEnd(historicalDataEnd.ReqId);
                break;
        }
    }

    /// <summary>
    /// The connection's reader faulted: reports it through the <see cref="Error"/> event.
    /// </summary>
    internal void OnFaulted(Exception ex)
    {
        Error?.Invoke(new TwsError(NoRequestId, -1, "TWS connection stopped: " + ex.Message));
    }

    /// <summary>
    /// The connection closed — fails a connect still waiting for its confirmation, then raises
    /// <see cref="ConnectionClosed"/>.
    /// </summary>
    internal void OnClosed()
    {
        // TrySetException rather than a result: the failure has to arrive as an exception or the
        // caller would report an unconfirmed close as a confirmed connection.
        if (!_connected.Task.IsCompleted)
            _connected.TrySetException(NotConnected("the connection was closed before it was confirmed"));

        ConnectionClosed?.Invoke();
    }

    /// <summary>
    /// nextValidId seeds the order-id sequence and completes the connection confirmation.
    /// </summary>
    private void OnNextValidId(int orderId)
    {
        // The gateway hands out the next valid order id; subtract one so the first NextOrderId()
        // returns it. Seeded forward only — a replayed assignment must never move the counter backwards.
        var seed = orderId - 1;
        // Compare-and-swap loop: re-reads the seed until either the seed is no larger than what is
        // stored or the swap wins. Example: nextValidId 101 gives seed 100; if NextOrderId has
        // already advanced the counter to 105, the loop leaves it at 105.
        int seen;
        do
        {
            seen = Volatile.Read(ref _orderIdSeed);
        } while (seed > seen && Interlocked.CompareExchange(ref _orderIdSeed, seed, seen) != seen);

        // Completed after seeding, so a caller resumed by the connect sees the seeded counter on
        // its first NextOrderId().
        _connected.TrySetResult(orderId);
    }

    private void OnOpenOrder(OpenOrderMessage m)
    {
        _openOrdersAccum?.Add(OpenOrderFromWire(m));
        OpenOrder?.Invoke(new OpenOrderMsg(m.OrderId, m.State.Status));
    }

    /// <summary>
    /// Pure mapping from the decoded open-order frame to the startup snapshot. Missing contract
    /// strings become empty.
    /// </summary>
    internal static OpenOrderInfo OpenOrderFromWire(OpenOrderMessage m) => new(
        m.OrderId, m.State.Status, m.Contract.SecType ?? "", m.Contract.Symbol ?? "",
        m.Contract.TradingClass ?? "", m.Account, m.OrderType, m.TotalQuantity);

    private void OnMarketDataType(int reqId, int marketDataType)
    {
        // The gateway owns the type's actual value and may change it when the account
        // lacks a subscription; only a value this client does not even define is a problem.
        if (MarketDataTypeFromWire(marketDataType) is { } type)
        {
            MarketDataType?.Invoke(new MarketDataTypeMsg(reqId, type));
            return;
        }

        Error?.Invoke(new TwsError(reqId, NoRequestId,
            $"IB reported an unknown market data type code {marketDataType}."));
    }

    private void OnAccountSummary(AccountSummaryMessage m)
    {
        // Only NetLiquidation is consumed.
        if (m.Tag != NetLiquidationTag) return;

        _summaryAccum?.Add((m.Account, m.Value, m.Currency));
    }

    private void OnPnl(int reqId, double dailyPnL)
    {
        // A frame for an old reqId must not drive the current subscription.
        if (reqId != _pnlReqId) return;

        // An unset or non-finite value is "no value yet", not a P&L: discard it, and any value
        // outside the decimal range.
        if (Def(dailyPnL) is not { } pnl || Math.Abs(pnl) >= MaxFiniteDecimalMagnitude) return;

        // The subscription can be disposed while frames are still in flight; the handler is then
        // null, so a late frame is a no-op.
        _onDailyPnl?.Invoke((decimal)pnl);
    }

    /// <summary>
    /// Maps a wire error onto its pending request, failing it, records it while a connect is in
    /// progress, and raises it through the <see cref="Error"/> event.
    /// </summary>
    /// <remarks>
    /// Errors in the 2100–2199 range are informational and do not fail a pending historical request.
    /// </remarks>
    private void OnErrorMessage(int id, int errorCode, string errorMsg, string advancedOrderRejectJson = "")
    {
        if (_secDefPending.TryRemove(id, out var secDef))
        {
            _secDefAccum.TryRemove(id, out _);
            secDef.TrySetException(new InvalidOperationException(
                $"IB error {errorCode} for reqSecDefOptParams: {errorMsg}"));
        }

        if (_conIdPending.TryRemove(id, out var conId))
            conId.TrySetException(new InvalidOperationException(
                $"IB error {errorCode} for contractDetails: {errorMsg}"));

        if (_detailsPending.TryRemove(id, out var details))
        {
            _detailsAccum.TryRemove(id, out _);
            details.TrySetException(new InvalidOperationException(
                $"IB error {errorCode} for reqContractDetails: {errorMsg}"));
        }

        // Informational codes (2100 to 2199) leave a historical request pending, while any other
        // code for its id fails it. The other request kinds above fail on any code.
        if (errorCode is not (>= 2100 and < 2200) &&
            _historyPending.TryRemove(id, out var historyPending))
        {
            _historyAccum.TryRemove(id, out _);
            historyPending.TrySetException(new IbkrHistoricalDataException(errorCode, errorMsg));
        }

        // Account-summary request errors fail the waiter now rather than
        // stalling to the cancellation timeout.
        if (id == _summaryReqId) _summaryPending?.TrySetException(new InvalidOperationException(
            $"IB error {errorCode} for reqAccountSummary: {errorMsg}"));

        var error = new TwsError(id, errorCode, errorMsg, advancedOrderRejectJson);

        // Recorded under the same lock that hands the list to NotConnected, so a connect that fails
        // can quote what the gateway reported.
        lock (_connectGate) _connectErrors?.Add(error);

        // Raised after the pending request has failed, so a handler on this event sees the waiter
        // already settled.
        Error?.Invoke(error);
    }

    // ------------------------------------------------------------------
    // Message handlers
    // ------------------------------------------------------------------

    private void OnTickPrice(TickPriceMessage m)
    {
        if (MapPriceField(m.Field) is { } kind &&
            Def(m.Price) is { } price &&
            // A negative or out-of-range price must not reach the decimal conversion.
            price is >= 0 and <= MaxFiniteDecimalMagnitude)
        {
            Tick?.Invoke(new TickUpdate(m.ReqId, kind, (decimal)price, null));
        }

        // A tickPrice frame may carry a size value in the same frame.
        if (m.SizeField != -1)
            OnTickSize(m.ReqId, m.SizeField, m.Size);
    }

    /// <summary>
    /// Routes one size cell; unmapped cells, negative sizes and sizes outside int range are dropped.
    /// </summary>
    private void OnTickSize(int tickerId, int field, decimal size)
    {
        if (MapSizeField(field) is not { } kind ||
            size < 0 || size > int.MaxValue) return;

        Tick?.Invoke(new TickUpdate(tickerId, kind, null, (int)size));
    }

    private void OnTickOptionComputation(TickOptionComputationMessage m)
    {
        var greeks = new TickGreeks(
            Delta: Def(m.Delta),
            Gamma: Def(m.Gamma),
            Vega: Def(m.Vega),
            Theta: Def(m.Theta),
            ImpliedVol: Def(m.ImpliedVol));

        Tick?.Invoke(new TickUpdate(m.ReqId, TickKind.Computation, null, null, greeks));
    }

    /// <summary>
    /// Accumulates one exchange's option expiries and strikes under its request. Strikes are
    /// rendered with <see cref="double.ToString(System.IFormatProvider)"/> in the invariant culture.
    /// </summary>
    private void OnSecDefOptParams(SecDefOptParamsMessage m)
    {
        if (_secDefAccum.TryGetValue(m.ReqId, out var chain))
            chain.Add(new OptionParamSet(
                m.Exchange, m.UnderlyingConId, m.TradingClass, m.Multiplier,
                [.. m.Expirations],
                [.. m.Strikes.Select(s => s.ToString(CultureInfo.InvariantCulture))]));
    }

    private void OnSecDefOptParamsEnd(int reqId)
    {
        // Both entries are removed together; if an error already took the completion source, the
        // accumulator was removed with it and nothing is settled twice.
        if (_secDefPending.TryRemove(reqId, out var tcs) &&
            _secDefAccum.TryRemove(reqId, out var chains))
        {
            tcs.TrySetResult(chains);
        }
    }

    /// <summary>
    /// Accumulates the response's bars under their request.
    /// </summary>
    private void OnHistoricalData(HistoricalDataMessage m)
    {
        if (_historyAccum.TryGetValue(m.ReqId, out var accum))
            accum.AddRange(m.Bars.Select(b => new HistoricalBar(b.Date, b.Open, b.High, b.Low, b.Close)));
    }

    private void OnHistoricalDataEnd(int reqId)
    {
        // The pending bars settle with everything accumulated.
        if (_historyPending.TryRemove(reqId, out var tcs) &&
            _historyAccum.TryRemove(reqId, out var bars))
        {
            tcs.TrySetResult(bars);
        }
    }

    private void OnContractData(ContractDataMessage m)
    {
        // A contract-data frame can answer either a single resolve or a list request. Both maps
        // are checked, since the same request id is never placed in both.
        if (_conIdPending.TryRemove(m.ReqId, out var tcs))
        {
            tcs.TrySetResult(new ResolvedContract(
                m.Details.Contract.ConId, MarketRuleIdFromWire(m.Details)));
        }

        // TryGetValue rather than TryRemove: a list request collects every frame until its end
        // frame.
        if (_detailsAccum.TryGetValue(m.ReqId, out var defs))
            defs.Add(new ContractDefinition(
                m.Details.Contract.ConId,
                m.Details.Contract.TradingClass ?? "",
                m.Details.Contract.LastTradeDateOrContractMonth ?? "",
                m.Details.Contract.Strike,
                m.Details.Contract.Right ?? ""));
    }

    private void OnContractDataEnd(int reqId)
    {
        if (_detailsPending.TryRemove(reqId, out var tcs) &&
            _detailsAccum.TryRemove(reqId, out var accumulated))
        {
            tcs.TrySetResult(accumulated);
        }
    }

    /// <summary>
    /// Settles the query marketRule() answers, keyed by the marketRuleId the query named — so a late
    /// copy finds no pending request and is dropped.
    /// </summary>
    private void OnMarketRule(MarketRuleMessage m)
    {
        if (_marketRulePending.TryRemove(m.MarketRuleId, out var tcs))
        {
            tcs.TrySetResult(MarketRuleFromWire(m.MarketRuleId, m.Increments));
        }
    }

    /// <summary>
    /// The market-rule id for the contract's exchange: contractDetails reports a comma-separated
    /// <c>ValidExchanges</c> and a matching comma-separated <c>MarketRuleIds</c>, and the client reads
    /// the position of the contract's exchange — falling back to the first rule id when the exchange
    /// is not listed. Null when the id is missing or not a whole number.
    /// </summary>
    internal static int? MarketRuleIdFromWire(WireContractDetails details)
    {
        var exchanges = (details.ValidExchanges ?? "").Split(',', StringSplitOptions.TrimEntries);
        var ruleIds = (details.MarketRuleIds ?? "").Split(',', StringSplitOptions.TrimEntries);

        // Exchange lists and rule-id lists are parallel by position. For example, ValidExchanges
        // "SMART,ARCA" with MarketRuleIds "26,239" and exchange ARCA gives 239. An exchange not in
        // the list, or a short rule list, falls back to 26.
        var index = Array.IndexOf(exchanges, details.Contract.Exchange ?? "");
        var match = index >= 0 && index < ruleIds.Length ? ruleIds[index] : ruleIds.FirstOrDefault();

        // An empty or non-numeric entry gives null instead of throwing.
        return int.TryParse(match, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) ? id : null;
    }

    internal static MarketRule MarketRuleFromWire(
        int marketRuleId, IReadOnlyList<PriceIncrementEntry> increments) =>
        new(marketRuleId, [.. (increments ?? []).Select(i => new PriceBand((decimal)i.LowEdge, (decimal)i.Increment))]);

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private int NextId()
        => RequestIdBase + Interlocked.Increment(ref _nextReqId);

    /// <summary>
    /// Serializes a request frame onto the connection. Never throws: a missing connection or a failed
    /// send is reported through <see cref="OnErrorMessage"/>.
    /// </summary>
    private void Send(byte[] frame)
    {
        var connection = Volatile.Read(ref _connection);
        // Not throwing keeps callers on the reader thread, such as cleanup blocks, from failing.
        // The cost is that a request sent while disconnected waits until its own timeout or
        // cancellation, because the 504 carries id -1 and matches no pending request.
        if (connection is null || !connection.IsConnected)
        {
            OnErrorMessage(NoRequestId, NotConnectedCode, "Not connected");
            return;
        }

        try
        {
            // Sync-over-async under the lock keeps whole frames from interleaving on the socket
            // when several threads send at once.
            lock (_sendGate)
                connection.SendAsync(frame, CancellationToken.None)
                    .GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            OnErrorMessage(NoRequestId, -1,
                "Sending a request to the IB gateway failed: " + e.Message);
        }
    }

    /// <summary>
    /// The wire marks an unset value with a huge sentinel, and a NaN arrives for a value that does
    /// not convert. Only finite data values pass.
    /// </summary>
    private static double? Def(double v)
        => !double.IsNaN(v) && Math.Abs(v) < UnsetDoubleThreshold ? v : null;

    private const double UnsetDoubleThreshold = double.MaxValue / 2;

    // The largest magnitude a double may have to be converted to decimal.
    private const double MaxFiniteDecimalMagnitude = 7.922816251426434E+28;

    private static TickKind? MapPriceField(int field) => field switch
    {
        1  or 66 => TickKind.Bid,   // bid, delayed bid
        2  or 67 => TickKind.Ask,   // ask, delayed ask
        4  or 68 => TickKind.Last,  // last, delayed last
        9  or 75 => TickKind.Close, // close, delayed close
        6  or 72 => TickKind.High,  // high, delayed high
        7  or 73 => TickKind.Low,   // low, delayed low
        14 or 76 => TickKind.Open,  // open, delayed open
        _ => null,
    };

    /// <summary>
    /// Only the size fields this client maps: bid and ask sizes (live and delayed) and the call and
    /// put open interest.
    /// </summary>
    private static TickKind? MapSizeField(int field) => field switch
    {
        0 or 69 => TickKind.BidSize, // bid size, delayed bid size
        3 or 70 => TickKind.AskSize, // ask size, delayed ask size
        27 => TickKind.CallOpenInterest,
        28 => TickKind.PutOpenInterest,
        _ => null,
    };

    /// <summary>
    /// Completes on the caller's token by racing a separate signal, so the shared task stays intact
    /// for other waiters (a market-rule completion source can be shared) and a late answer can
    /// still settle it. A token that is already cancelled makes Register run its callback at once,
    /// so the wait ends on the first WhenAny.
    /// </summary>
    private static async Task<T> AwaitWithCancellation<T>(Task<T> task, CancellationToken ct)
    {
        // WhenAny against a cancellation signal, so the awaited task itself is never cancelled.
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await using (ct.Register(() => tcs.TrySetResult(true)))
        {
            if (await Task.WhenAny(task, tcs.Task) != task)
                throw new OperationCanceledException(ct);
        }

        // Awaited again rather than returning confirmed.Result, so a faulted or cancelled request
        // surfaces its own exception instead of an AggregateException.
        return await task;
    }

    // ------------------------------------------------------------------
    // Disposal
    // ------------------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        // Cancels a connect still waiting, so it does not sit until the confirmation window
        // expires.
        _connected.TrySetCanceled();

        // Every request-response waiter is cancelled, then every correlator is cleared.
        foreach (var p in _secDefPending.Values) p.TrySetCanceled();
        foreach (var p in _conIdPending.Values) p.TrySetCanceled();
        foreach (var p in _detailsPending.Values) p.TrySetCanceled();
        foreach (var p in _historyPending.Values) p.TrySetCanceled();

        _historyPending.Clear();
        _historyAccum.Clear();
        _secDefPending.Clear();
        _secDefAccum.Clear();
        _conIdPending.Clear();
        _detailsPending.Clear();
        _detailsAccum.Clear();

        // A position query still waiting for its end frame settles too.
        _positionsPending?.TrySetCanceled();
        _positionsPending = null;
        _positionsAccum = null;

        // Disposed without detaching the handlers first, so its Closed event still runs OnClosed
        // and raises ConnectionClosed to subscribers.
        var connection = Volatile.Read(ref _connection);
        if (connection is not null)
            await connection.DisposeAsync().ConfigureAwait(false);
    }
}
