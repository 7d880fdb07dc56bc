using ElsaLor.Core.Instruments;
using ElsaLor.Core.Orders;
using ElsaLor.Options;

namespace ElsaLor.Strategies.Diagnostics;

/// <summary>
/// Judges the market data: the chain, the underlying, the expiries, two-sided quotes, greeks,
/// strike monotonicity and latency. Then it proves subscription works both ways, by stepping
/// strikes just outside the band in and back out again, and watches whether the spot moves.
/// Outside the session, checks that need a live market are reported rather than failed.
/// </summary>
public sealed class DataPhase(BrokerDiagnosticsParams p) : IDiagnosticPhase
{
    /// <summary>The checks this phase owns.</summary>
    public IReadOnlyList<string> CheckIds => DiagnosticChecks.Data;

    /// <summary>Set when the other phases must not run.</summary>
    public string? AbortReason { get; private set; }

    /// <summary>How long a phase may run before its verdict is taken from what it has.</summary>
    private readonly TimeSpan _timeout = TimeSpan.FromSeconds(p.PhaseTimeoutSeconds);

    private Stage _stage;
    private DateTimeOffset _watchUntil;
    private DateTimeOffset _probeDeadline;

    private readonly HashSet<decimal> _spotSeen = [];
    private DateTimeOffset? _firstSliceAt;
    private DateTimeOffset _deadline;
    private IReadOnlyList<OptionContract> _candidates = [];
    private List<OptionContract> _appeared = [];
    private readonly UsCboeOptionsCalendar _calendar = new();

    /// <summary>The previous slice's counts, to tell whether the chain is still filling in.</summary>
    private int _twoSidedSeen = -1;
    private int _greeksSeen = -1;

    /// <inheritdoc />
    public PhaseState Step(IOptionContext ctx, DiagnosticReport report)
    {
        // The first slice starts the timeout clock, so the deadline counts from data arriving
        // rather than from construction.
        if (_firstSliceAt is null)
        {
            _firstSliceAt = ctx.Now;
            _deadline = ctx.Now + _timeout;
        }
        // A zero or negative spot is treated as unpriced and kept out of the distinct-value count
        // used by the spot-move check.
        if (ctx.Underlying > 0m)
        {
            _spotSeen.Add(ctx.Underlying);
        }

        // Once the judge stage has finished, later slices go straight to the subscribe,
        // unsubscribe or settle stage and the chain is not judged again.
        switch (_stage)
        {
            case Stage.Subscribing: return StepSubscribing(ctx, report);
            case Stage.Unsubscribing: return StepUnsubscribing(ctx, report);
            case Stage.Settling: return StepSettling(ctx, report);
        }

        OptionChain chain = ctx.Chain;
        if (chain.Quotes.Count == 0)
        {
            return StepEmptyChain(ctx, report);
        }
        int twoSided = chain.Quotes.Count(DiagnosticOrders.IsTwoSided);
        int greeks = chain.Quotes.Count(HasGreeks);
        // A quiet book early on may still be filling in: wait, rather than judge the market
        // closed, while strikes are still arriving.
        bool twoSidedFilling = twoSided > _twoSidedSeen && twoSided < chain.Quotes.Count;
        // Filling means the count grew since the last slice and is not yet the whole chain. The -1
        // start makes the first slice count as growth, so at least one more slice is always waited
        // for while the session is open.
        bool greeksFilling = greeks > _greeksSeen && greeks < chain.Quotes.Count;
        // Waiting stops at the deadline even if the book keeps filling, so a slowly filling chain
        // is judged on what it has after the timeout.
        if (IsSessionOpen(ctx.Now) && ctx.Now < _deadline && (twoSided == 0 || twoSidedFilling || greeksFilling))
        {
            _twoSidedSeen = twoSided;
            _greeksSeen = greeks;
            return PhaseState.Running;
        }

        report.Pass("data.chain", $"{chain.Quotes.Count} quotes");
        report.Record("data.spot", chain.Underlying > 0m,
            $"{chain.Underlying:0.00}", "the broker never priced the underlying. Check its index market data");
        var expiries = chain.Quotes.Select(q => q.Expiry).Distinct().OrderBy(e => e).ToList();
        report.Record("data.expiries", expiries.Count > 0,
            $"{expiries.Count}: {string.Join(", ", expiries)}", "no expiries");
        // The spot and expiry checks are recorded before this abort so the report says why the
        // rest were skipped.
        if (chain.Underlying <= 0m)
        {
            // The phases below key off the underlying price; a missing spot would only
            // fail them with less information.
            report.SkipRemaining(CheckIds, "no underlying price");
            AbortReason = "no underlying price";
            return PhaseState.Done;
        }

        bool sessionOpen = IsSessionOpen(ctx.Now);
        string closedNote = sessionOpen ? "" : " (outside the 09:30-16:15 ET session)";
        RecordTwoSided(report, chain, twoSided, sessionOpen, closedNote);
        RecordGreeks(report, chain, sessionOpen, closedNote);
        RecordMonotonic(report, chain, sessionOpen, closedNote);
        // Latency is always a pass; the seconds are only informational, measured from the first
        // slice to the slice that was judged.
        report.Pass("data.latency", $"first chain {(ctx.Now - _firstSliceAt.Value).TotalSeconds:0}s after the first slice");

        // Greeks and monotonicity are still recorded above so a closed market leaves them reported
        // rather than blank.
        if (twoSided == 0)
        {
            // Nothing below can trade without a two-sided market. Outside the session,
            // say the market is closed rather than failing because of it.
            string reason = sessionOpen ? "no two-sided market" : "market closed: no two-sided market to trade against";
            report.SkipRemaining(CheckIds, reason);
            AbortReason = reason;
            return PhaseState.Done;
        }

        // The spot watch starts here and runs alongside subscribe and unsubscribe; settling waits
        // out whatever of it is left.
        _watchUntil = ctx.Now + SpotWatch;
        return StartSubscribing(ctx, report);
    }

    /// <summary>An empty chain is waited on until the deadline, then failed loudly.</summary>
    private PhaseState StepEmptyChain(IOptionContext ctx, DiagnosticReport report)
    {
        if (ctx.Now < _deadline)
        {
            return PhaseState.Running;
        }
        string roots = string.Join(", ", p.Roots ?? Array.Empty<string>());
        report.Fail("data.chain",
            $"no quotes within {_timeout.TotalSeconds:0}s for roots [{roots}] " +
                $"dte {p.MinDte}-{p.MaxDte}. Check an expiry actually falls in that window " +
                $"(near-dated SPX is listed as SPXW)");
        report.SkipRemaining(CheckIds, "no market data");
        AbortReason = "no market data";
        return PhaseState.Done;
    }

    /// <summary>
    /// Passes when any quote is two-sided. With none, it fails during the session and is
    /// reported as skipped outside it.
    /// </summary>
    /// <param name="chain">Gives the quote count.</param>
    /// <param name="twoSided">How many quotes are two-sided.</param>
    /// <param name="sessionOpen">Whether the session is open.</param>
    /// <param name="closedNote">Appended to the detail line outside a session.</param>
    private static void RecordTwoSided(DiagnosticReport report, OptionChain chain, int twoSided,
        bool sessionOpen, string closedNote)
    {
        if (twoSided > 0)
        {
            // Integer division truncates, so 7 of 9 quotes shows as 77%; the chain is known to be
            // non-empty here.
            report.Pass("data.twoSided", $"{twoSided}/{chain.Quotes.Count} ({twoSided * 100 / chain.Quotes.Count}%)");
            return;
        }
        if (sessionOpen)
        {
            report.Fail("data.twoSided", $"0/{chain.Quotes.Count} quotes are two-sided during the session");
            return;
        }
        report.Skip("data.twoSided", $"0/{chain.Quotes.Count} two-sided{closedNote}");
    }

    /// <summary>
    /// Asks for strikes just outside the band and waits for them to stream.
    /// </summary>
    private PhaseState StartSubscribing(IOptionContext ctx, DiagnosticReport report)
    {
        _candidates = Candidates(ctx.Chain);
        // With no candidates both subscription checks are skipped, but the spot watch still runs
        // to completion.
        if (_candidates.Count == 0)
        {
            report.Skip("data.subscribe", "no strike grid in the chain to step beyond");
            report.Skip("data.unsubscribe", "nothing was subscribed");
            return Settle(ctx, report);
        }
        try
        {
            ctx.Subscribe(_candidates);
        } catch (Exception ex)
        {
            report.Fail("data.subscribe", "subscribe threw: " + ex.Message);
            report.Skip("data.unsubscribe", "nothing was subscribed");
            return Settle(ctx, report);
        }
        // Subscribe and unsubscribe each get a fresh SpotWatch window, so the two probes together
        // can outlast the spot watch.
        _probeDeadline = ctx.Now + SpotWatch;
        _stage = Stage.Subscribing;
        return PhaseState.Running;
    }

    private PhaseState Settle(IOptionContext ctx, DiagnosticReport report)
    {
        _stage = Stage.Settling;
        return StepSettling(ctx, report);
    }

    /// <summary>
    /// Passes once any newly subscribed strike streams, then drops them again. When none
    /// streams before the deadline, both subscription checks are skipped.
    /// </summary>
    private PhaseState StepSubscribing(IOptionContext ctx, DiagnosticReport report)
    {
        // Any one candidate streaming is enough to pass; only the ones that appeared are later
        // unsubscribed and watched.
        _appeared = _candidates.Where(c => ctx.Chain.Get(c) != null).ToList();
        if (_appeared.Count > 0)
        {
            report.Pass("data.subscribe", $"{_appeared.Count}/{_candidates.Count} newly-subscribed strikes are streaming " +
                                       $"({string.Join(", ", _appeared.Select(c => $"{c.Strike:0}{c.Right.ToString()[0]}"))})");
            StartUnsubscribing(ctx);
            return PhaseState.Running;
        }
        if (ctx.Now < _probeDeadline)
        {
            return PhaseState.Running;
        }
        // A strike that never streams may simply not be listed, so this is skipped rather
        // than failed.
        report.Skip("data.subscribe",
            $"none of the {_candidates.Count} strikes just outside the band are listed");
        report.Skip("data.unsubscribe", "nothing started streaming to drop");
        return Settle(ctx, report);
    }

    private void StartUnsubscribing(IOptionContext ctx)
    {
        // A failing unsubscribe is logged; whether the strikes stop streaming is judged next.
        try
        {
            ctx.Unsubscribe(_appeared);
        } catch (Exception ex)
        {
            ctx.Log.Error("Unsubscribe threw: " + ex.Message);
        }
        _probeDeadline = ctx.Now + SpotWatch;
        _stage = Stage.Unsubscribing;
    }

    private PhaseState StepUnsubscribing(IOptionContext ctx, DiagnosticReport report)
    {
        // Unsubscribe passes only when every appeared strike has gone; a single one still present
        // at the deadline fails it.
        int still = _appeared.Count(c => ctx.Chain.Get(c) != null);
        if (still == 0)
        {
            report.Pass("data.unsubscribe", $"{_appeared.Count} dropped from the stream");
            return Settle(ctx, report);
        }
        if (ctx.Now < _probeDeadline)
        {
            return PhaseState.Running;
        }
        report.Fail("data.unsubscribe",
            $"{still}/{_appeared.Count} still streaming {SpotWatch.TotalSeconds:0}s after unsubscribing");
        return Settle(ctx, report);
    }

    /// <summary>Waits out the spot watch, then records whether the underlying moved.</summary>
    private PhaseState StepSettling(IOptionContext ctx, DiagnosticReport report)
    {
        if (ctx.Now < _watchUntil)
        {
            return PhaseState.Running;
        }
        RecordSpotMoves(ctx, report);
        _stage = Stage.Done;
        return PhaseState.Done;
    }

    // ----------------------------------------------------------------- candidates

    /// <summary>
    /// Two puts one and two steps below the focused strip's lowest strike and two puts one and
    /// two steps above its highest, on the strip's own root and expiry. A strip with fewer than
    /// two strikes has no grid step to go by, and gets none.
    /// </summary>
    private static IReadOnlyList<OptionContract> Candidates(OptionChain chain)
    {
        if (DiagnosticOrders.Focus(chain) is not { } focus)
        {
            return Array.Empty<OptionContract>();
        }
        // The step is taken from the two lowest put strikes, on the assumption that the strip is
        // sorted ascending with an even grid. For example, strikes 5800 and 5805 give a step of 5,
        // so the candidates are 5795, 5790 and, above a highest of 5900, 5905 and 5910.
        var puts = DiagnosticOrders.Strip(chain, focus, Right.Put).Select(q => q.Strike).ToList();
        if (puts.Count < 2)
        {
            return Array.Empty<OptionContract>();
        }
        decimal step = puts[1] - puts[0];
        // A zero or negative step would produce duplicate or inverted strikes, so no candidates
        // are made.
        if (step <= 0m)
        {
            return Array.Empty<OptionContract>();
        }
        var (expiry, root) = focus;
        decimal lowPut = puts[0], highPut = puts[^1];
        return
        [
            new OptionContract(root, expiry, lowPut - step, Right.Put, 100m),
            new OptionContract(root, expiry, lowPut - 2m * step, Right.Put, 100m),
            new OptionContract(root, expiry, highPut + step, Right.Put, 100m),
            new OptionContract(root, expiry, highPut + 2m * step, Right.Put, 100m),
        ];
    }

    /// <summary>
    /// Judged only while the session is open: a spot that never changes over the whole watch
    /// then means a frozen feed. Outside the session the count is recorded and not judged.
    /// </summary>
    /// <param name="ctx">Who decides whether the market is open.</param>
    /// <param name="report">Receives one value either way.</param>
    private void RecordSpotMoves(IOptionContext ctx, DiagnosticReport report)
    {
        if (!IsSessionOpen(ctx.Now))
        {
            report.Skip("data.spotMoves", $"{_spotSeen.Count} distinct value(s) (outside the 09:30-16:15 ET session)");
            return;
        }
        // Any two distinct positive spots seen since the phase began pass, not only those inside
        // the watch window.
        report.Record("data.spotMoves", _spotSeen.Count > 1,
            $"{_spotSeen.Count} distinct values over {SpotWatch.TotalSeconds:0}s",
            $"the underlying never moved off {_spotSeen.FirstOrDefault():0.00} in {SpotWatch.TotalSeconds:0}s: a frozen feed");
    }

    // ----------------------------------------------------------------- greeks

    /// <summary>
    /// Judged by how many strikes of the focused root and expiry carry a delta and an iv: a
    /// majority passes. Outside the session a minority is reported rather than failed. The
    /// chain-wide count and a ByDelta probe on the nearest expiry go into the detail.
    /// </summary>
    /// <param name="sessionOpen">Whether the session is open.</param>
    /// <param name="closedNote">Appended to the note outside the session.</param>
    private static void RecordGreeks(DiagnosticReport report, OptionChain chain, bool sessionOpen,
        string closedNote)
    {
        // ByDelta is only asked when a put exists; its result goes into the detail and never
        // decides the verdict.
        OptionQuote? probed =
            chain.Quotes.Any(q => q.Right == Right.Put)
                ? chain.ByDelta(Right.Put, -0.30, chain.NearestExpiry())
                : null;
        string probeNote = probed is null
            ? "no put to probe"
            : $"ByDelta(-0.30) -> {probed.Strike:0}P delta {probed.Delta:0.00}";
        if (DiagnosticOrders.Focus(chain) is not { } focus)
        {
            // Nothing quoting at all is the data check's failure, not this one's.
            report.Skip("data.greeks", "no quotes to judge (" + probeNote + ")");
            return;
        }
        var judged = DiagnosticOrders.Strip(chain, focus, Right.Put)
            .Concat(DiagnosticOrders.Strip(chain, focus, Right.Call)).ToList();
        int withGreeks = judged.Count(HasGreeks);
        int allWithGreeks = chain.Quotes.Count(HasGreeks);
        string note = $"{withGreeks}/{judged.Count} of the {focus.Root} {focus.Expiry:dd-MM-yyyy} strikes carry " +
                             $"delta+iv ({allWithGreeks}/{chain.Quotes.Count} chain-wide); {probeNote}";
        // Outside the session only a minority is skipped; a majority still passes. An empty strip
        // gives 0*2 <= 0, so it is skipped when closed and failed when open.
        if (!sessionOpen && withGreeks * 2 <= judged.Count)
        {
            report.Skip("data.greeks", note + closedNote);
            return;
        }
        // Strictly more than half: 5 of 10 strikes with greeks fails.
        report.Record("data.greeks", withGreeks * 2 > judged.Count, note,
            note + ". A delta selection made from a minority of the strikes will not return the strike it was asked for");
    }

    private enum Stage { Judge, Subscribing, Unsubscribing, Settling, Done }

    /// <summary>How long the data phase watches the spot, and waits for a subscribe or unsubscribe to show.</summary>
    public static readonly TimeSpan SpotWatch = TimeSpan.FromSeconds(10);

    // ----------------------------------------------------------------- monotonic

    /// <summary>A quote carries greeks when it has a non-zero delta and a positive iv.</summary>
    private static bool HasGreeks(OptionQuote quote) => quote.Delta != 0.0 && quote.Iv > 0.0;

    /// <summary>
    /// Fails on the worst crossed pair of neighbouring strikes during the session, and only
    /// reports it while the session is closed.
    /// </summary>
    /// <param name="sessionOpen">False outside 09:30-16:15 ET on a trading day.</param>
    /// <param name="closedNote">Appended to the detail line.</param>
    private static void RecordMonotonic(DiagnosticReport report, OptionChain chain, bool sessionOpen, string closedNote)
    {
        (OptionQuote LowerStrike, OptionQuote HigherStrike, Right Right, decimal Overlap)? worst = WorstCrossedPair(chain);
        if (worst is null)
        {
            report.Pass("data.monotonic", "put and call prices move the right way with strike");
            return;
        }
        var (below, above, right, overlap) = worst.Value;
        Root root = below.Contract.Root;
        string detail = right == Right.Put
            ? $"{root} {below.Strike:0}P bids {below.Bid:0.00}, above the {above.Strike:0}P offer of {above.Ask:0.00}: a lower strike cannot be worth more (by {overlap:0.00})"
            : $"{root} {above.Strike:0}C bids {above.Bid:0.00}, above the {below.Strike:0}C offer of {below.Ask:0.00}: a higher strike cannot be worth more (by {overlap:0.00})";
        if (sessionOpen)
        {
            report.Fail("data.monotonic", detail);
            return;
        }
        report.Skip("data.monotonic", detail + closedNote);
    }

    /// <summary>
    /// The worst crossing between neighbouring two-sided strikes of the nearest expiry, judged
    /// per right and per root.
    /// </summary>
    private static (OptionQuote LowerStrike, OptionQuote HigherStrike, Right Right, decimal Overlap)? WorstCrossedPair(
        OptionChain chain)
    {
        (OptionQuote LowerStrike, OptionQuote HigherStrike, Right Right, decimal Overlap)? worst = null;
        DateOnly expiry = chain.NearestExpiry();
        // Each root is its own grid, so a weekly and a monthly are never compared.
        foreach (Right right in new[] { Right.Put, Right.Call })
        {
            foreach (var grid in chain.Expiry(expiry).Where(q => q.Right == right && DiagnosticOrders.IsTwoSided(q))
                .GroupBy(q => q.Contract.Root))
            {
                var pair = WorstCrossedPairInGrid(grid.OrderBy(q => q.Strike).ToList(), right);
                // Only a strictly larger overlap replaces the current worst, so on ties the first
                // one found, puts before calls, is kept.
                if (pair is not null && pair.Value.Overlap > (worst?.Overlap ?? 0m))
                {
                    worst = pair;
                }
            }
        }
        return worst;
    }

    /// <summary>Only a positive overlap counts as a crossing.</summary>
    private static (OptionQuote LowerStrike, OptionQuote HigherStrike, Right Right, decimal Overlap)? WorstCrossedPairInGrid(
        IReadOnlyList<OptionQuote> quotes, Right right)
    {
        (OptionQuote LowerStrike, OptionQuote HigherStrike, Right Right, decimal Overlap)? worst = null;
        for (int i = 1; i < quotes.Count; i++)
        {
            OptionQuote below = quotes[i - 1], above = quotes[i];
            // A put at a lower strike bidding above the next strike's ask, or a call at a higher
            // strike bidding above the lower strike's ask, is a crossing. For example, a 5800P bid
            // of 3.20 against a 5805P ask of 3.00 overlaps by 0.20. Bid and ask are dereferenced
            // directly because only two-sided quotes reach here.
            decimal overlap = right == Right.Put
                ? below.Bid!.Value - above.Ask!.Value
                : above.Bid!.Value - below.Ask!.Value;
            if (overlap > 0m && overlap > (worst?.Overlap ?? 0m))
            {
                worst = (below, above, right, overlap);
            }
        }
        return worst;
    }

    /// <summary>From the options calendar: a trading day, between its open and its close.</summary>
    private bool IsSessionOpen(DateTimeOffset nowEt)
    {
        // The calendar day is taken from the offset's own clock time, which the parameter name
        // takes to be Eastern.
        var day = DateOnly.FromDateTime(nowEt.DateTime);
        if (!_calendar.IsTradingDay(day))
        {
            return false;
        }
        return nowEt >= _calendar.SessionOpen(day) && nowEt < _calendar.SessionClose(day);
    }
}
