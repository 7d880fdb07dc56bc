using System.Threading.Channels;

using ElsaLor.Core.MarketData;
using ElsaLor.Core.Strategies;
using ElsaLor.Options;
using ElsaLor.Live.InteractiveBrokers.Client;

using IInstrument = ElsaLor.Core.Instruments.IInstrument;

namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>
/// Live option chain off the broker gateway, in the same <see cref="IMarketDataSource{TMarket}"/> shape the
/// simulated source takes. Same <see cref="OptionMarket"/> snapshot out; no strategy changes.
///
/// <para><b>Pacing.</b> Quote stream subscriptions are kept inside the account's line budget. When the cap is reached the
/// band is trimmed to the strikes nearest spot.</para>
///
/// <para><b>CBOE volatility.</b> An optional VIX subscription is reported through <see cref="VolatilityReading"/>.</para>
///
/// <para><b>Spot and day session.</b> The underlying's own quotes provide spot (last sale, else the prior close) and the
/// day's open, high, low and prior close.</para>
///
/// <para><b>Open interest.</b> OI is null until IB sends it. Requests generic tick 101 and warns once per run if none
/// arrives within a minute.</para>
///
/// <para><b>Live feed.</b> With <see cref="IbkrOptions.RequireLiveData"/>, a delayed or unsubscribed feed fails the stream;
/// otherwise it is warned about once per run.</para>
///
/// <para><b>Reconnect.</b> On unexpected close, reconnects up to 6 times with backoff and resubscribes.</para>
///
/// <para><b>Refusals.</b> Contracts refused at the line cap are left out of later reconcile passes until a reconnect.</para>
/// </summary>
public sealed class IbkrOptionDataSource : IMarketDataSource<OptionMarket>, IAsyncDisposable {
    private readonly ITwsClient _client;
    private readonly IbkrSymbolCatalog _catalog;
    private readonly IbkrOptions _options;
    private readonly TimeProvider _clock;
    private readonly DateOnly _today;
    private readonly bool _ownsClient;
    private readonly object _gate = new();
    private readonly object _reconcileGate = new();
    private readonly Dictionary<OptionContract, LiveQuote> _table = [];
    private readonly Dictionary<int, OptionContract> _contractByReqId = [];
    private readonly Dictionary<OptionContract, int> _reqByContract = [];
    private readonly HashSet<OptionContract> _adHoc = [];
    private readonly HashSet<OptionContract> _refused = [];
    private readonly System.Action<string> _warn;
    private int _indexReqId = -1;
    private int _lineBudget;
    private int _capWarned;
    private (int Budget, int Desired, bool AdHoc)? _lastTrimWarning;
    private decimal _spot;
    private bool _spotFromLast;
    private decimal? _dayOpen, _dayHigh, _dayLow, _prevClose;
    private bool _indexPriced;
    private DateTimeOffset _indexSubscribedAt;
    private bool _dirty;
    private int _reconnecting;
    private bool _openInterestSeen;
    private DateTimeOffset? _firstContractAt;
    private int _openInterestWarned;

    internal static readonly TimeSpan FeedConfirmationWindow = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan IndexRetryInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan OpenInterestGrace = TimeSpan.FromMinutes(1);

    // Feed confirmation. IB does not mark a connection as live or delayed; only marketDataType says which feed the
    // ticks come from.
    private readonly TaskCompletionSource<IbkrMarketDataType> _feedType = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _servedFeed;                              // Latest marketDataType; 0 before any arrives.
    private long _lastTickTicks;                          // Latest OnTick; 0 before any arrives.
    private int _feedWarned;                              // Feed warning, one per run.

    public IbkrOptionDataSource(ITwsClient client, IbkrSymbolCatalog catalog, IbkrOptions options,
                                System.TimeProvider clock, DateOnly today, bool ownsClient = true,
                                System.Action<string>? warn = null) {
        // The envelope is validated first because the band is checked against it.
        options.Envelope.ValidateAsEnvelope(nameof(options.Envelope));
        options.Band?.ValidateUnder(options.Envelope, nameof(options.Band));
        _client = client;
        _catalog = catalog;
        _options = options;
        _clock = clock;
        _today = today;
        _ownsClient = ownsClient;
        _warn = warn ?? (static _ => { });
        DeltaBandAudit = new(_warn);
        TrimmedBandAudit = new(_warn);
        // The budget starts at the configured line count and only shrinks on refusals until a
        // reconnect.
        _lineBudget = options.MaxStreamingLines;
        _spot = SeedSpot(catalog);
    }

    /// <summary>What the gateway is serving: marketDataType. LiveFrozen and Frozen are live quotes as of the last session, not the market now.</summary>
    public IbkrMarketDataType? ServedMarketDataType =>
        Volatile.Read(in _servedFeed) is var feed and not 0 ? (IbkrMarketDataType)feed : null;

    /// <summary>When a tick last arrived. Null before any arrives.</summary>
    public DateTimeOffset? LastTickAt =>
        Interlocked.Read(in _lastTickTicks) is var ticks and not 0 ? new DateTimeOffset(ticks, TimeSpan.Zero) : null;

    // Instruments streamed beyond the chain. Empty means chain + subscribed contracts only.
    public Func<IReadOnlyCollection<IInstrument>> AlwaysStreamed { get; set; } = () => [];

    // Receives CBOE VIX readings when VIX streaming is on.
    public Action<VolatilityReading>? VolatilityReading { get; set; }

    private int _vixReqId = -1;

    public DeltaBandAudit DeltaBandAudit { get; }
    public TrimmedBandAudit TrimmedBandAudit { get; }

    // Midpoint of the catalog's strike range: a placeholder spot before the first live tick.
    private static decimal SeedSpot(IbkrSymbolCatalog catalog) {
        if (catalog.Contracts.Count == 0)
            return 0m;
        // For example, strikes from 4000 to 6000 give a seed spot of 5000.
        decimal lo = catalog.Contracts.Min(c => c.Strike), hi = catalog.Contracts.Max(c => c.Strike);
        return (lo + hi) / 2m;
    }

    public async IAsyncEnumerable<MarketSlice<OptionMarket>> StreamAsync([System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default) {
        var channel = Channel.CreateUnbounded<MarketSlice<OptionMarket>>();
        // The handlers are held in locals so that the same delegate instances can be removed in
        // finally.
        Action<MarketDataTypeMsg> onFeedType = m => HandleFeedType(m, channel.Writer);
        Action<TwsError> onFeedError = e => HandleFeedError(e, channel.Writer);
        _client.Tick += OnTick;
        _client.ConnectionClosed += OnConnectionClosed;
        _client.MarketDataType += onFeedType;
        _client.Error += onFeedError;
        try {
            if (!_client.IsConnected)
                await _client.ConnectAsync(cancellationToken);
            // The feed type is set before any quote request on this connection.
            _client.SetMarketDataType(_options.MarketDataType);
            SubscribeIndex();
            SubscribeVix();
            if (_options.RequireLiveData)
                await ConfirmLiveFeedAsync(cancellationToken);
            Reconcile();
            using var timer = _clock.CreateTimer(_ => {
                // An exception is caught so that a single bad snapshot does not take down the
                // timer. The channel is unbounded, so TryWrite fails only after the writer has
                // been completed.
                try { channel.Writer.TryWrite(BuildSlice()); } catch (Exception ex) { _warn($"{_options.BrokerName} slice build failed: {ex.Message}"); }
            }, null, _options.SliceInterval, _options.SliceInterval);
            await foreach (var slice in channel.Reader.ReadAllAsync(cancellationToken))
                yield return slice;
        } finally {
            _client.Tick -= OnTick;
            _client.ConnectionClosed -= OnConnectionClosed;
            _client.MarketDataType -= onFeedType;
            _client.Error -= onFeedError;
        }
    }

    // IB keeps the connection open and serves delayed data without complaint. With RequireLiveData on, a non-live feed
    // ends the stream with an error; otherwise it is warned about once per run.
    private void HandleFeedType(MarketDataTypeMsg m, ChannelWriter<MarketSlice<OptionMarket>> writer) {
        Volatile.Write(ref _servedFeed, (int)m.Type);
        // Only the first marketDataType completes the task. Later messages still update
        // _servedFeed and can still fail the stream.
        _feedType.TrySetResult(m.Type);
        if (m.Type is IbkrMarketDataType.Live)
            return;
        if (_options.RequireLiveData)
            writer.TryComplete(NotLive($"{_options.BrokerName} is serving {m.Type} market data"));
        else if (Interlocked.Exchange(ref _feedWarned, 1) is 0)
            _warn($"{_options.BrokerName} is serving {m.Type} market data. This run is NOT on real-time prices " +
                  "and its results will not match live trading.");
    }

    // IB 101: the account's concurrent-quote cap refused one request. Drop it, shrink the budget by one and reconcile.
    // The refused contract is not re-requested until a reconnect.
    private void HandleLineCap(TwsError e) {
        OptionContract? refused = null;
        bool pinned = false;
        int budget;
        lock (_gate) {
            if (_contractByReqId.TryGetValue(e.ReqId, out var c)) {
                refused = c;
                // The pinned check runs under _gate, so it sees the same request map that the
                // removal below edits. A pinned refusal always gets its own warning, not the
                // once-per-run cap warning.
                pinned = AlwaysStreamed().OfType<OptionContract>().Contains(c);
                _contractByReqId.Remove(e.ReqId);
                _reqByContract.Remove(c);
                _table.Remove(c);
                _refused.Add(c);
                // Each IB 101 refusal shrinks the budget by one, and it never falls below 1. For
                // example, a budget of 100 becomes 99 on the first refusal. Reconnect restores it
                // to MaxStreamingLines.
                _lineBudget = Math.Max(1, _lineBudget - 1);
                _dirty = true;
            }
            budget = _lineBudget;
        }
        if (refused is not null && pinned)
            _warn(_options.BrokerName + " refused a quote for pinned contract " + refused.Symbol +
                  ": max tickers reached (IB 101). The engine holds a position in this contract but cannot see its " +
                  "market data. Raise the account's market data lines, or close quote windows in TWS.");
        else if (Interlocked.Exchange(ref _capWarned, 1) is 0)
            _warn(refused is null
                ? _options.BrokerName + " refused a market-data request: max tickers reached (IB 101). " +
                      "Raise the account's market data lines, or close quote windows in TWS."
                : _options.BrokerName + " refused a quote for " + refused.Symbol + ": max tickers reached (IB 101). " +
                      "Streaming " + budget + " contracts. Raise the account's market data lines (each Quote Booster " +
                      "pack adds 100), or close quote windows in TWS.");
    }

    // Account-level data problems arrive as Error events, not tick events. With RequireLiveData on they fail the stream.
    // 354 no subscription. 10186 data unavailable. 10197 competing live session.
    private static readonly int[] NotSubscribedCodes = [354, 10186, 10197];

    private void HandleFeedError(TwsError e, ChannelWriter<MarketSlice<OptionMarket>> writer) {
        if (e.Code is 101) {
            HandleLineCap(e);
            return;
        }
        // Any error that is neither a line cap nor a subscription code is ignored here.
        if (!NotSubscribedCodes.Contains(e.Code))
            return;
        if (_options.RequireLiveData) {
            // A stalled await would hang connect instead of failing cleanly.
            var ex = NotLive($"{_options.BrokerName} rejected the market-data request (IB {e.Code}: {e.Message})");
            // Faulting _feedType releases a pending ConfirmLiveFeedAsync at once, instead of
            // letting it wait out the window.
            _feedType.TrySetException(ex);
            writer.TryComplete(ex);
        } else if (Interlocked.Exchange(ref _feedWarned, 1) is 0)
            _warn($"{_options.BrokerName} market-data request not subscribed (IB {e.Code}: {e.Message}).");
    }

    private static InvalidOperationException NotLive(string what) => new(
        what +
        ". A live broker account must trade on a real-time feed. Check the account's market-data subscription (and that " +
        "the gateway is TWS v970 or newer). No orders were submitted.");

    // Waits for the gateway's marketDataType answer, bounded by FeedConfirmationWindow, and fails unless it is Live.
    private async Task ConfirmLiveFeedAsync(CancellationToken ct) {
        var window = Task.Delay(FeedConfirmationWindow, _clock, ct);
        // The await returns when either task finishes. A faulted _feedType from HandleFeedError
        // also wins the race, and the await below rethrows it.
        if (await Task.WhenAny(_feedType.Task, window).ConfigureAwait(false) != _feedType.Task)
            throw NotLive($"{_options.BrokerName} did not confirm a real-time feed within {FeedConfirmationWindow.TotalSeconds:0}s");
        var served = await _feedType.Task.ConfigureAwait(false);
        if (served is not IbkrMarketDataType.Live)
            throw NotLive($"{_options.BrokerName} is serving {served} market data");
    }

    internal MarketSlice<OptionMarket> BuildSlice() {
        RetryIndexIfUnpriced();
        bool stale;
        // Only the flag is read under _gate. Reconcile takes the locks itself, so it must not run
        // while _gate is held here.
        lock (_gate)
            stale = _dirty;
        if (stale)
            Reconcile();
        bool warnOpenInterest = false;
        var now = _clock.GetUtcNow();
        OptionMarket chain;
        lock (_gate) {
            chain = OptionMarketSnapshotBuilder.Build(
                _indexPriced ? _spot : 0m,
                _options.Underlying.Instrument,
                _table,
                    new DaySession(_dayOpen, _dayHigh, _dayLow, _prevClose),
                DeltaBandAudit,
                TrimmedBandAudit,
                _options.OpenInterest);
            warnOpenInterest = _options.OpenInterest && !_openInterestSeen &&
                _firstContractAt is { } first && now - first >= OpenInterestGrace;
        }
        if (warnOpenInterest && Interlocked.Exchange(ref _openInterestWarned, 1) is 0)
            _warn($"{_options.BrokerName} has sent no open interest for any streamed contract in {OpenInterestGrace.TotalMinutes:0} " +
                  "minute(s). OpenInterest reads null until it does, so a rule built on it will not trade. A delayed market-data " +
                  "feed does not carry open interest; check the account's option market data subscription.");
        return new MarketSlice<OptionMarket>(now, chain, false);
    }

    // For tests only: the current line budget.
    internal int LineBudgetForTests {
        get { lock (_gate) return _lineBudget; }
    }

    // Only catalogued option contracts are streamed; anything else is ignored.
    public void Subscribe(IEnumerable<Core.Instruments.IInstrument> instruments) {
        lock (_gate) {
            foreach (var i in instruments)
                if (i is OptionContract c && _catalog.Refs.ContainsKey(c))
                    _adHoc.Add(c);
            _dirty = true;
        }
    }

    // Resolved against the current spot. The selector must fit the declared envelope.
    public void Subscribe(UniverseSpec spec) {
        if (spec is not OptionSelector selector)
            throw new ArgumentException($"Expected an {nameof(OptionSelector)}, got {spec.GetType().Name}.", nameof(spec));
        selector.ValidateUnder(_options.Envelope, nameof(spec));
        lock (_gate) {
            // Contracts are resolved once, against the spot at call time. Later spot moves do not
            // change this ad hoc set.
            foreach (var c in selector.Resolve(_catalog.Contracts, _spot, _today, null).Where(c => _catalog.Refs.ContainsKey(c)))
                _adHoc.Add(c);
            _dirty = true;
        }
    }

    public void Unsubscribe(IEnumerable<Core.Instruments.IInstrument> instruments) {
        lock (_gate) {
            foreach (var i in instruments)
                if (i is OptionContract c)
                    _adHoc.Remove(c);
            _dirty = true;
        }
    }

    // Optional VIX stream, reported through VolatilityReading.
    private void SubscribeVix() {
        if (!_options.StreamVix)
            return;
        int id = _client.ReqMktData(IbkrContractMapper.VixContract);
        // The id is written under _gate because OnTick compares against it under the same lock.
        lock (_gate) _vixReqId = id;
    }

    // Underlying price: spot for band selection and the day session.
    // Failure here is visible through the warning in RetryIndexIfUnpriced, not through connection failure.
    private void SubscribeIndex() {
        int id = _client.ReqMktData(IbkrContractMapper.UnderlyingContract(_options.Underlying));
        lock (_gate) {
            _indexReqId = id;
            _indexSubscribedAt = _clock.GetUtcNow();
        }
    }

    // Unpriced for too long is almost always a rejected request. The spot fallback then runs on a placeholder, so the
    // rejection must be visible rather than a silently wrong chain. Re-request instead of waiting.
    private void RetryIndexIfUnpriced() {
        int reqId;
        lock (_gate) {
            // A retry happens only when a request exists, the index is unpriced, and
            // IndexRetryInterval has passed since the request. The id is set to -1 before the lock
            // is released, so concurrent slices do not retry twice. Late ticks for the old id then
            // match nothing.
            if (_indexPriced || _indexReqId < 0 || _clock.GetUtcNow() - _indexSubscribedAt < IndexRetryInterval)
                return;
            reqId = _indexReqId;
            _indexReqId = -1;
        }
        _warn($"{_options.BrokerName} {_options.Underlying.Symbol} index has not priced in {IndexRetryInterval.TotalSeconds:0}s. Re-requesting its market data.");
        _client.CancelMktData(reqId);
        SubscribeIndex();
    }

    // Cancels go out before new requests, so the streamed set does not overshoot the line budget.
    private void Reconcile() {
        // _reconcileGate serializes whole passes. The plan is built under _gate, but the cancels
        // and requests run after it is released. Without this outer lock, two passes could both
        // request the same contract.
        lock (_reconcileGate) {
        List<OptionContract> toRequest;
        List<int> toCancel;
        string? trimWarning = null;
        lock (_gate) {
            var pinned = AlwaysStreamed().OfType<OptionContract>();
            // The band is applied only with a positive spot. With an empty catalog the seed is 0,
            // so only pinned and ad hoc contracts resolve.
            var selector = _spot > 0m ? _options.Band : null;
            var active = IbkrActiveSet.Resolve(_catalog, selector, pinned, _adHoc,
                new ActiveSetContext(_spot, _today, _lineBudget), _refused);
            var desired = active.Contracts.ToHashSet();
            TrimmedBandAudit.SetTrimmed(active.TrimmedBand, _lineBudget);
            if (active.Capped || active.AdHocCapped) {
                var warning = (_lineBudget, desired.Count, active.AdHocCapped);
                // The tuple compares by value. The trim warning repeats only when the budget, the
                // desired count or the ad hoc flag changes, not on every pass.
                if (_lastTrimWarning != warning) {
                    _lastTrimWarning = warning;
                    trimWarning = active.AdHocCapped
                        ? _options.BrokerName + " streaming line cap (" + _lineBudget + ") reached; contracts this " +
                              "strategy subscribed to were dropped. Raise the account's market data lines."
                        : _options.BrokerName + " streaming line cap (" + _lineBudget + ") reached; band trimmed to " +
                              TrimmedTo(selector);
                }
            }
            // The plan is computed and the maps are pruned inside _gate, while client calls run
            // outside it. OnTick takes _gate, so a client call made while holding it could block
            // tick handling.
            toRequest = desired.Where(c => !_reqByContract.ContainsKey(c)).ToList();
            toCancel = [];
            foreach (var c in _reqByContract.Keys.Where(c => !desired.Contains(c)).ToList()) {
                int id = _reqByContract[c];
                toCancel.Add(id);
                _reqByContract.Remove(c);
                _contractByReqId.Remove(id);
                _table.Remove(c);
            }
            _dirty = false;
        }
        if (trimWarning is not null)
            _warn(trimWarning);
        // Cancels are sent before requests so that the live count never exceeds the budget in
        // between.
        foreach (int id in toCancel)
            _client.CancelMktData(id);
        foreach (var c in toRequest) {
            // Generic tick 101 carries open interest when it is wanted.
            int id = _client.ReqMktData(IbkrContractMapper.ToIbContract(_options.Underlying, c, 0), _options.OpenInterest ? "101" : "");
            lock (_gate) {
                // This is set only by the first contract request ever made and is never reset, so
                // the open interest grace period counts from that moment.
                _firstContractAt ??= _clock.GetUtcNow();
                _reqByContract[c] = id;
                _contractByReqId[id] = c;
                // A fresh LiveQuote per request id means ticks from a cancelled earlier request
                // for the same contract cannot land in it.
                _table[c] = new LiveQuote();
            }
        }
        }
    }

    private static string TrimmedTo(OptionSelector? band) =>
        band?.RightFilter is Right.Call ? "the strikes nearest spot, those at and above it first."
        : band?.RightFilter is Right.Put ? "the strikes nearest spot, those at and below it first."
        : "the strikes nearest spot.";

    private void OnTick(TickUpdate u) {
        // Stamped at receipt.
        var tickAt = _clock.GetUtcNow();
        // The timestamp is stored as ticks through Interlocked so that LastTickAt reads a whole
        // 64-bit value from any thread.
        Interlocked.Exchange(ref _lastTickTicks, tickAt.UtcTicks);
        VolatilityReading? cboe = null;
        lock (_gate) {
            if (u.ReqId == _indexReqId) {
                ApplyIndexTick(u);
                return;
            }
            // Only the VIX last price counts as a reading.
            if (u.ReqId == _vixReqId) {
                // Non-positive or missing prices and other tick kinds produce no reading. The
                // callback runs outside _gate.
                if (u.Kind is TickKind.Last && u.Price is { } v && v > 0m)
                    cboe = new VolatilityReading(Core.MarketData.VolatilityIndex.Vix, tickAt, v, Core.MarketData.VolatilityOrigin.Broker);
            } else if (_contractByReqId.TryGetValue(u.ReqId, out var contract) && _table.TryGetValue(contract, out var quote)) {
                quote.Apply(u);
                if (u.Kind is TickKind.CallOpenInterest or TickKind.PutOpenInterest)
                    _openInterestSeen = true;
            }
        }
        if (cboe is not null)
            VolatilityReading?.Invoke(cboe);
    }

    // The index price is the spot source: last sale, else the prior close until a sale prints. Day extremes and the
    // prior close ride on the same subscription and complete the day's session (open/high/low/prevClose).
    private void ApplyIndexTick(TickUpdate u) {
        if (u.Price is not { } price || price <= 0m)
            return;
        switch (u.Kind) {
            case TickKind.Open:         SetDay(ref _dayOpen, price); break;
            case TickKind.High:         SetDay(ref _dayHigh, price); break;
            case TickKind.Low:          SetDay(ref _dayLow,  price); break;
            case TickKind.Close:        SetDay(ref _prevClose, price); break;
        }
        // Only Last and Close can move spot. Last marks the spot as sale-based from then on. Close
        // sets spot only until the first Last arrives. Open, High and Low update the day session
        // but return here without touching spot.
        if (u.Kind is TickKind.Last) _spotFromLast = true;
        else if (u.Kind is not TickKind.Close || _spotFromLast) return;
        _indexPriced = true;
        if (price != _spot) {
            _spot = price;
            _dirty = true;
        }
    }

    // An unchanged day level must not arm Reconcile.
    private void SetDay(ref decimal? field, decimal price) {
        // The values are compared as nullable decimals, so the first value for a field always
        // counts as a change.
        if (field == price)
            return;
        field = price;
        _dirty = true;
    }

    private void OnConnectionClosed() {
        // CompareExchange lets only one reconnect loop run at a time. Closes reported while a loop
        // is running are ignored.
        if (Interlocked.CompareExchange(ref _reconnecting, 1, 0) is 0)
            _ = ReconnectAsync();
    }

    private async Task ReconnectAsync() {
        try {
            var delay = TimeSpan.FromSeconds(1);
            for (int attempt = 0; attempt < 6; attempt++) {
                await Task.Delay(delay);
                try {
                    await _client.ConnectAsync(CancellationToken.None);
                    _client.SetMarketDataType(_options.MarketDataType);
                    lock (_gate) {
                        // Request ids from the old connection mean nothing to the new one, so
                        // every map is cleared. Setting _dirty makes the next slice rebuild the
                        // whole chain. _spot is kept for band selection, but _indexPriced is
                        // false, so slices report spot 0 until the index ticks again.
                        _reqByContract.Clear();
                        _contractByReqId.Clear();
                        _table.Clear();
                        _indexReqId = -1;
                        _vixReqId = -1;
                        _indexPriced = false;
                        _dirty = true;
                        _refused.Clear();                  // Fresh gateway: nothing is refused yet.
                        _lineBudget = _options.MaxStreamingLines;
                        _lastTrimWarning = null;
                        Interlocked.Exchange(ref _capWarned, 0);
                    }
                    SubscribeIndex();
                    SubscribeVix();
                    return;
                } catch (ObjectDisposedException) {
                    return;
                } catch (Exception ex) {
                    _warn($"{_options.BrokerName} reconnect attempt {attempt + 1} failed: {ex.Message}");
                    // The backoff doubles and is capped at 30s. The waits before the six attempts
                    // are 1, 2, 4, 8, 16 and 30 seconds.
                    delay = TimeSpan.FromSeconds(Math.Min(30, delay.TotalSeconds * 2));
                }
            }
            _warn(_options.BrokerName + " reconnect gave up after 6 attempts.");
        } finally {
            Interlocked.Exchange(ref _reconnecting, 0);
        }
    }

    public async ValueTask DisposeAsync() {
        if (_ownsClient)
            await _client.DisposeAsync();
    }
}
