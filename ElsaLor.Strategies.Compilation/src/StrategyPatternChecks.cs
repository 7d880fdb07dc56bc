using System.Globalization;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using CompileDiagnostic = ElsaLor.Contracts.CompileDiagnostic;
using HistorySpec = ElsaLor.Core.Strategies.HistorySpec;
using HistorySeries = ElsaLor.Core.Strategies.HistorySeries;
using OptionSelector = ElsaLor.Options.OptionSelector;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Patterns that compile and then stop a strategy from doing what it says: a
/// limit order that rests and is never cancelled, a price copied when an order is
/// sent, a handler scheduled after the data ends, a date shifted before
/// ClosestExpiryToDte, and similar. These are all valid C#, so each one is
/// reported as a warning.
/// </summary>
internal static class StrategyPatternChecks
{
    internal const string Id = "TL0010";

    private const string Warning = "warning";

    private const string ChainType = "ElsaLor.Options.OptionChain";
    private const string PortfolioExtensionsType = "ElsaLor.Options.OptionPortfolioExtensions";
    private const string OptionContextType = "ElsaLor.Options.IOptionContext";
    private const string PositionType = "ElsaLor.Options.OptionPosition";
    private const string PositionLegType = "ElsaLor.Options.PositionLeg";
    private const string PositionStateType = "ElsaLor.Options.PositionState";
    private const string StrategyContextType = "ElsaLor.Core.Strategies.IStrategyContext";
    private const string SpreadBuilderType = "ElsaLor.Options.SpreadBuilder";
    private const string FillType = "ElsaLor.Core.Orders.Fill";
    private const string ContractType = "ElsaLor.Options.OptionContract";
    private const string ScheduleType = "ElsaLor.Options.IOptionSchedule";

    // FromChain reads ATM IV at 30 days by interpolating between an expiry on
    // each side of it.
    private const int AtmIvTargetDte = 30;
    private const int AtmIvBelowTarget = 27;
    private const int AtmIvAboveTarget = 33;

    // Wider than this, and every trading day streams every expiry in the window,
    // including contracts the strategy never reads.
    private const int WideExpiryWindowDays = 45;

    private const string VolatilityReadingType = "ElsaLor.Core.MarketData.VolatilityReading";

    /// <summary>
    /// An entry sent as a resting limit order that nothing cancels: it can fill
    /// long after the setup it was sent on has gone. A cancel has to be timed
    /// from the send, since `pos.OpenedAt` is the fill time and is null while the
    /// limit rests.
    /// </summary>
    internal const string EntryNeverCancelled =
        "This entry is a limit order and this strategy never cancels an entry that has not filled, so it can rest until the close (a Gtc() one, across days) and fill long after it was sent. A strategy that reads its setup when it sends (a signal, a breakout, strikes picked at the spot of that minute) then trades a setup that is gone, or trades after its own cut-off: one 0DTE condor sent at 10:00 filled 10 of 57 times between 13 minutes and 4.9 hours later. Keep the time you SENT the entry, and cancel an entry still `Opening` a few minutes after it with `pos.Cancel()`, as the SDK's examples do. Time it from the send, not from `pos.OpenedAt`: that is the fill time, null while the entry rests, so a cancel timed on it never fires. If resting is meant, say so in the report.";

    /// <summary>
    /// The counterpart for changes to an OPEN position: a roll or an added leg
    /// sent as a resting limit order, where nothing ever cancels a change that has
    /// not filled. A Gtc() roll can fill on any later trading day on strikes
    /// chosen when it was sent.
    /// </summary>
    internal const string ChangeNeverCancelled =
        "This roll or added leg is a limit order, and nothing in this strategy cancels a change that has not filled, so it can rest until the close (a Gtc() one, across days) and fill long after it was sent, on strikes and a price picked for a minute that is gone: one poor man's covered call's weekly short calls rested up to 130 minutes, three of them until the close. Keep the time you SENT the change, and cancel it with `pos.Cancel()` if it still works a few minutes after that, as the SDK's roll example does (10 minutes). Then send it again only where the plan's own rule still would (a roll while the position is still tested, an added leg while the plan's window for it is open, both before 15:55), never at a time the plan rules out. A short never settles because a try was cancelled: on its expiry day, a roll that a cancel left undone and that cannot go out again falls back to what the plan does when it cannot roll, such as buying the short back, before 15:55, so cancel only while a later slice before 15:55 can still act. A profit target sent with CloseWith is meant to rest: do not cancel that. If resting is meant here too, say so in the report.";

    /// <summary>
    /// A price or a contract stored in a field when the order is SENT. A
    /// position's prices and legs change only when its orders fill, so the copy
    /// is wrong whenever the order rests, dies or fills at another price.
    /// </summary>
    internal const string CopySetOnSend =
        "This field holds a price or a contract, and it is set when the order is SENT: the line above sends a position's order. A position changes its legs and prices only when its orders FILL; a copy set here is wrong whenever that order rests, dies or fills at another price. Read the position instead of keeping a copy: pos.Legs and pos.Leg(contract).AveragePrice, pos.OpenPrice (the entry), pos.HeldPrice (the legs held now, after a roll or re-centre), pos.NetPrice (everything collected).";

    /// <summary>
    /// The matching error for a strategy that holds positions: `NetPricePerUnit` /
    /// `NetPrice` on a FILL is that one order's net. After a re-centre or a roll
    /// it is that order's own cost or credit, not the credit of what the position
    /// holds.
    /// </summary>
    internal const string FillNetCopied =
        "A fill's net is its whole order's: after a roll or a re-centre it is that order's net, not the credit of what the position holds (an iron butterfly that did this stopped every re-centred fly a minute later). This strategy holds positions, so read pos.OpenPrice (the entry), pos.HeldPrice (the legs held now) or pos.NetPrice (everything collected) instead of keeping a copy from OnFill.";

    /// <summary>
    /// `OnMarketClose` counts from 16:15, but backtest data ends at 16:00: a
    /// handler later than `-15` never runs.
    /// </summary>
    internal const string ScheduledAfterTheData =
        "This handler is scheduled after 16:00 ET. Backtest data ends at 16:00 although index options trade until 16:15, so no slice reaches this time and the handler never runs. An `OnMarketClose` offset counts from 16:15, so anything later than `-15` is after 16:00. Move what it does to 15:55 or earlier, or remove it. If the plan names this time, say in the report what you built instead and why.";

    /// <summary>
    /// `ClosestExpiryToDte(x.AddDays(7), 7, 4, 11)` counts its days from the
    /// shifted date, so it looks about 14 days out rather than for next week's
    /// expiry.
    /// </summary>
    internal const string ShiftedClosestExpiry =
        "ClosestExpiryToDte counts its target, minimum and maximum days FROM the date you pass, so passing `x.AddDays(n)` adds n days to all three: `ClosestExpiryToDte(today.AddDays(7), 7, 4, 11)` looks for an expiry about 14 days out, not next week's. Pass the date you count from (today, or the held expiry) and put the days in the target: `ClosestExpiryToDte(today, 14, 11, 18)`.";

    /// <summary>
    /// `NetQuantity` is the account-wide position in a contract: it sums EVERY
    /// one of this strategy's records that holds it. A loop that asks "are you
    /// still holding these contracts?" per record and trades on the answer
    /// therefore cannot tell its own record from the rest â€” two verticals built
    /// on the same contracts make the second one's liveness look like the
    /// first's, and the first is closed twice.
    /// </summary>
    internal const string NetQuantityPerRecord =
        "`NetQuantity` is the account's whole position in a contract, summed over every one of your records that holds it, so read for one record inside this loop it cannot say whether THAT record is still open. When two records hold the same contract (two spreads on the same strikes), one record's close leaves the other's quantity: the first is closed a second time, and the strategy then holds the reverse of what it sold. Retire each record when its own closing order fills, matched by OrderId in OnFill. If each pass of this loop is not one of your records, this does not apply.";

    /// <summary>
    /// `CloseAll()` inside a loop closes EVERY position and cancels every working
    /// order the strategy has, not just the one this pass of the loop is about.
    /// Use `Close` on the one record's legs instead.
    /// </summary>
    internal const string CloseAllInLoop =
        "`CloseAll()` inside a loop closes EVERY position and cancels every working order of yours, not only the one this pass of the loop is about. One strategy managing three spreads 'each on its own' closed all three on each stop. To close one position use `ctx.Close(its legs)`, and mark every record that holds those contracts as closing, since Close closes the whole holding in each. Keep `CloseAll()` for flattening everything, outside the loop.";

    /// <summary>
    /// The last slice of an index session, the slice before it and the options
    /// close. Data ends at 16:00, and the 16:00 slice is the session's closing
    /// snapshot, so a `Day()` order sent on either of the last two slices
    /// expires without a chance to fill.
    /// </summary>
    private static readonly TimeSpan LastSlice = new(16, 0, 0);
    private static readonly TimeSpan SliceBeforeTheClose = new(15, 59, 0);
    private static readonly TimeSpan OptionsClose = new(16, 15, 0);

    internal static string DayOrderAtTheClose(TimeSpan at) =>
        $"This handler runs at {at:hh\\:mm} ET, {(at == LastSlice ? "the last slice of the day" : "the slice before the last")}, and it sends a `Day()` order. Backtest data ends at 16:00 although index options trade until 16:15, and nothing fills on that last slice: it is the day's closing snapshot, whose quotes are often pulled, so it shows the minute before's. An order fills no earlier than the slice after it is sent, so this order expires without ever being matched, however good its price. `CloseAll()` and `Close` send `Day()` orders too. One 4-year backtest sent 35 such entries, filled none and reported success with no trades. An `OnMarketClose` offset counts from 16:15, so `-15` is 16:00 and `-16` is 15:59. Send it by 15:55: `At(new TimeSpan(15, 50, 0))` leaves nine slices to fill in. Or use `Gtc()` if it is meant to fill in the next session. If the plan names the close or a later time, say in the report what you built instead and why.";

    /// <summary>
    /// VIX read with a conditional access and no guard for the missing reading.
    /// `ctx.Volatility.Latest(...)?.Value` is null when there is no reading, and
    /// `null > threshold` is false, so a gate written that way reads as "VIX did
    /// not pass" â€” or with `?? 0m` it actively lets a trade through. Neither
    /// looks like a bug in the code; the strategy just sits out with no error.
    /// </summary>
    private const string VixGateThroughNull =
        "A VIX reading's `?.Value` is null when there is no reading, so this comparison is false (or the `??` makes up a value) and the code after it runs as if VIX had passed. Read it with `if (ctx.Volatility.Latest(VolatilityIndex.Vix) is not { } vix) return;` and compare `vix.Value`.";

    public static IReadOnlyList<CompileDiagnostic> Run(
        CSharpCompilation compilation,
        SyntaxTree tree,
        HistorySpec? history,
        OptionSelector? streamed)
    {
        var model = compilation.GetSemanticModel(tree);
        var diagnostics = new List<CompileDiagnostic>();
        var calls = tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>();
        foreach (var invocation in calls)
        {
            if (model.GetSymbolInfo(invocation).Symbol is not IMethodSymbol method)
            {
                continue;
            }

            var owner = Owner(method);
            // The three call checks are exclusive: each invocation gets at most one of these
            // warnings.
            if (owner == ChainType && method.Name == "ClosestExpiryToDte" && StartsFromAddDays(invocation, model))
            {
                diagnostics.Add(At(invocation, ShiftedClosestExpiry));
            }
            else if (owner == PortfolioExtensionsType && method.Name == "NetQuantity" && PerRecord(invocation, model))
            {
                diagnostics.Add(At(invocation, NetQuantityPerRecord));
            }
            else if (owner == OptionContextType && method.Name == "CloseAll" && EnclosingLoop(invocation) is not null)
            {
                diagnostics.Add(At(invocation, CloseAllInLoop));
            }
        }

        diagnostics.AddRange(CopiesSetOnSend(tree, model));
        diagnostics.AddRange(FillNetCopies(tree, model));
        diagnostics.AddRange(EntriesNeverCancelled(tree, model));
        diagnostics.AddRange(ChangesNeverCancelled(tree, model));
        diagnostics.AddRange(SchedulesPastTheData(tree, model));
        // The band checks need the declared history and stream, not the syntax, so their warning
        // carries no location unless it is placed through At.
        var band = AtmIvBandMisses(history, streamed);
        if (band is not null)
        {
            diagnostics.Add(new CompileDiagnostic(Warning, Id, AtmIvBand(band)));
        }

        var wideWindow = WideWindowWithNoPick(streamed);
        if (wideWindow is not null)
        {
            diagnostics.Add(At(StreamingDeclaration(tree), WideExpiryWindow(wideWindow)));
        }

        return diagnostics;
    }

    /// <summary>
    /// A band with no expiry targets streams every expiry between its DTE bounds
    /// for the whole of every trading day, whether the strategy ever trades one;
    /// a window wider than <see cref="WideExpiryWindowDays"/> is reported.
    /// </summary>
    private static string? WideWindowWithNoPick(OptionSelector? streamed)
    {
        // A band with expiry targets streams only those, so its window size does not matter.
        if (streamed is null || streamed.HasNearestExpiries)
        {
            return null;
        }

        var min = streamed.DteMin ?? 0;
        var max = streamed.MaxDaysToExpiry;
        // With DteMin missing counted as 0, a window of exactly 45 days passes; DTE 0 to 46 is
        // reported.
        if (max - min <= WideExpiryWindowDays)
        {
            return null;
        }

        return $"DTE {min} to {max}";
    }

    /// <summary>
    /// Where the band is declared: `DefineBand`, else `DefineUniverse`, else the
    /// whole file.
    /// </summary>
    private static SyntaxNode StreamingDeclaration(SyntaxTree tree)
    {
        var root = tree.GetRoot();
        var methods = root.DescendantNodes().OfType<MethodDeclarationSyntax>().ToList();
        // DefineBand is preferred over DefineUniverse, and the whole file is used when neither is
        // declared, so the warning always has a place to point to.
        return methods.Find(m => m.Identifier.Text == "DefineBand")
            ?? methods.Find(m => m.Identifier.Text == "DefineUniverse")
            ?? (SyntaxNode)root;
    }

    private static string WideExpiryWindow(string window) =>
        "This strategy streams every expiry in a wide window (" + window + ") for the whole of every trading day, whether it trades them or not, and each one takes time to fetch. A QQQ poor man's covered call declared as `DteBetween(0, 760)` with no `NearestExpiries` took about 40 seconds per trading day and hit the backtest time limit 444 days into a 1,003-day test, with no result to read. Name the days to expiry it trades on the band instead, as in `u.NearestExpiries(30, 500)`: only those expiries stream, and an expiry it holds keeps streaming as it ages. The universe's window can stay as long as its ceiling sits past the longest target. If the expiry is set by the calendar, such as a third Friday, a target cannot follow it, so narrow the window to the days it picks from. If this window is meant, say so in the report.";

    /// <summary>
    /// Schedules that fire after the data ends, and schedules on the last two
    /// slices whose handler sends a `Day()` order. A time the pass cannot prove
    /// constant is skipped.
    /// </summary>
    private static IEnumerable<CompileDiagnostic> SchedulesPastTheData(SyntaxTree tree, SemanticModel model)
    {
        foreach (var invocation in tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>())
        {
            if (model.GetSymbolInfo(invocation).Symbol is not IMethodSymbol method || Owner(method) != ScheduleType)
            {
                continue;
            }

            var at = ScheduledTime(invocation, method, model);
            if (at is null)
            {
                continue;
            }

            // Anything past 16:00 can never run, so only that message is given. The Day-order
            // message is kept for 15:59 and 16:00, where the handler does run but its order cannot
            // fill.
            if (at.Value > LastSlice)
            {
                yield return At(invocation, ScheduledAfterTheData);
            }
            else if (at.Value >= SliceBeforeTheClose
                && HandlerSendsDayOrder(invocation, model))
            {
                yield return At(invocation, DayOrderAtTheClose(at.Value));
            }
        }
    }

    /// <summary>
    /// The time of day a schedule fires: `At(x)` fires at `x`, and
    /// `OnMarketClose(x)` at `x` after 16:15. Null when the time is not constant.
    /// </summary>
    private static TimeSpan? ScheduledTime(InvocationExpressionSyntax call, IMethodSymbol method, SemanticModel model)
    {
        var argument = call.ArgumentList.Arguments.FirstOrDefault()?.Expression;
        if (argument is null)
        {
            return null;
        }

        return method.Name switch
        {
            "At" => TimeSpanValue(argument, model, 0),
            "OnMarketClose" => TimeSpanValue(argument, model, 0) is { } offset ? (TimeSpan?)(OptionsClose + offset) : null,
            _ => null,
        };
    }

    /// <summary>
    /// The constant value of a `TimeSpan` expression: a three-part constructor, a
    /// `TimeSpan.FromHours/FromMinutes/FromSeconds` call, `TimeSpan.Zero`, a
    /// readonly field or a local with a single value, followed a few levels deep.
    /// </summary>
    private static TimeSpan? TimeSpanValue(ExpressionSyntax expression, SemanticModel model, int depth)
    {
        // Following readonly fields and single-valued locals stops after a few hops, so a chain of
        // fields that refer to each other cannot recurse forever; past that depth the time counts
        // as unknown and the schedule is skipped.
        if (depth > 3)
        {
            return null;
        }

        expression = Unparenthesised(expression);
        // ConvertedType is checked rather than Type, so an expression only converted to TimeSpan
        // still counts. Anything that is not a TimeSpan ends the walk here, before any constructor
        // or factory is read.
        if (model.GetTypeInfo(expression).ConvertedType?.ToDisplayString() != "System.TimeSpan")
        {
            return null;
        }

        switch (expression)
        {
            case BaseObjectCreationExpressionSyntax { ArgumentList.Arguments: { Count: 3 } parts }:
                // A three-argument constructor is read as hours, minutes and seconds, for example
                // (15, 50, 0) gives 57000 seconds, or 15:50. Any part that is not a numeric
                // constant makes the whole value unknown.
                return Number(parts[0].Expression, model) is { } hours
                    && Number(parts[1].Expression, model) is { } minutes
                    && Number(parts[2].Expression, model) is { } seconds
                    ? Seconds(hours * 3600 + minutes * 60 + seconds)
                    : null;
            case InvocationExpressionSyntax { ArgumentList.Arguments: { Count: 1 } single } factory
                when model.GetSymbolInfo(factory).Symbol is IMethodSymbol { ContainingType.Name: "TimeSpan" } from
                    && Number(single[0].Expression, model) is { } amount:
                return from.Name switch
                {
                    "FromHours" => Seconds(amount * 3600),
                    "FromMinutes" => Seconds(amount * 60),
                    "FromSeconds" => Seconds(amount),
                    _ => null,
                };
        }

        var symbol = model.GetSymbolInfo(expression).Symbol;
        if (symbol is IFieldSymbol { Name: "Zero", ContainingType.Name: "TimeSpan" })
        {
            return TimeSpan.Zero;
        }

        // A readonly field is followed only when it has exactly one declaring syntax, in this tree,
        // with an initializer. A field set in a constructor has no initializer here and is left unknown.
        if (symbol is IFieldSymbol { IsReadOnly: true } field
            && field.DeclaringSyntaxReferences.SingleOrDefault() is { } reference
            && reference.SyntaxTree == model.SyntaxTree
            && reference.GetSyntax() is VariableDeclaratorSyntax { Initializer: { } initializer })
        {
            return TimeSpanValue(initializer.Value, model, depth + 1);
        }

        // A local is followed only when it has exactly one initializer or assignment in its body;
        // two or more values make the time unknown.
        if (expression is IdentifierNameSyntax identifier && OrderBuilds(identifier, model) is [var only])
        {
            return TimeSpanValue(only, model, depth + 1);
        }

        return null;
    }

    private static double? Number(ExpressionSyntax expression, SemanticModel model)
    {
        var constant = model.GetConstantValue(expression);
        // Only numeric constants are accepted; a constant string, bool or char, or a value known
        // only at run time, yields null, so no time is ever guessed.
        if (!constant.HasValue || constant.Value is not (int or long or float or double or decimal))
        {
            return null;
        }

        return Convert.ToDouble(constant.Value, CultureInfo.InvariantCulture);
    }

    private static TimeSpan? Seconds(double seconds) =>
        Math.Abs(seconds) <= 172800 ? TimeSpan.FromSeconds(seconds) : null;

    /// <summary>
    /// True when a schedule's handler, or a method of this file it calls, sends
    /// a `Day()` order: a `ctx.Submit`, an open, a change or a close.
    /// `CloseAll()` and `Close` expire unfilled exactly like `Submit`, so sending
    /// them from such a handler is the same mistake.
    /// </summary>
    private static bool HandlerSendsDayOrder(InvocationExpressionSyntax schedule, SemanticModel model)
    {
        var arguments = schedule.ArgumentList.Arguments;
        // The handler is taken to be the schedule's second argument; a call without one has no
        // handler to read.
        if (arguments.Count < 2)
        {
            return false;
        }

        var seen = new HashSet<SyntaxNode>();
        var pending = new Stack<SyntaxNode>();
        var handler = Unparenthesised(arguments[1].Expression);
        // A lambda's own body is searched; a method group is resolved to its declarations in this
        // file instead. A handler declared in another file is never read.
        if (handler is AnonymousFunctionExpressionSyntax)
        {
            pending.Push(handler);
        }
        else
        {
            Expand(model.GetSymbolInfo(handler).Symbol);
        }

        while (pending.TryPop(out var body))
        {
            foreach (var invocation in body.DescendantNodes().OfType<InvocationExpressionSyntax>())
            {
                var symbol = model.GetSymbolInfo(invocation).Symbol;
                // The first Day-order send found anywhere in the handler's reach decides; the
                // order the calls appear in does not matter.
                if (symbol is IMethodSymbol call && SendsDayOrder(invocation, call, model))
                {
                    return true;
                }

                Expand(symbol);
            }
        }

        return false;

        void Expand(ISymbol? symbol)
        {
            // seen.Add filters out declarations already queued, so methods that call each other,
            // or one that calls itself, are each walked once and the loop ends.
            foreach (var declaration in DeclarationsInTree(symbol, model.SyntaxTree).Where(seen.Add))
            {
                pending.Push(declaration);
            }
        }
    }

    /// <summary>The declarations of a method in this tree, so a handler's methods are read too.</summary>
    private static IEnumerable<SyntaxNode> DeclarationsInTree(ISymbol? symbol, SyntaxTree tree) => symbol is not IMethodSymbol method
        ? []
        : method.DeclaringSyntaxReferences
            .Where(reference => reference.SyntaxTree == tree)
            .Select(reference => reference.GetSyntax());

    /// <summary>An order send whose whole build ends `Day()`, or a close.</summary>
    private static bool SendsDayOrder(InvocationExpressionSyntax call, IMethodSymbol method, SemanticModel model)
    {
        var owner = Owner(method);
        // CloseAll and Close on the context, and Close on a position, count without looking at any
        // order, since they always send Day orders.
        if (owner == OptionContextType && method.Name is "CloseAll" or "Close")
        {
            return true;
        }

        if (owner == PositionType && method.Name == "Close")
        {
            return true;
        }

        // Any send other than Open, Change, CloseWith or Submit is not an order build, so it never
        // marks the handler.
        if (!(owner == OptionContextType && method.Name == "Open")
            && !(owner == PositionType && method.Name is "Change" or "CloseWith")
            && !(owner == StrategyContextType && method.Name == "Submit"))
        {
            return false;
        }

        // Only an order built here with the builder's `Day()` counts.
        var order = OrderArgument(call);
        if (order is null)
        {
            return false;
        }

        var builds = OrderBuilds(order, model);
        // Every possible value of the order must end in Day(); an empty list, or a local the build
        // cannot be traced to, counts as not Day so the warning is not raised on a guess.
        return builds is not null
            && builds.Count > 0
            && builds.All(build => IsDayBuild(build, model));
    }

    /// <summary>True when a spread build ends `Day()`.</summary>
    private static bool IsDayBuild(ExpressionSyntax expression, SemanticModel model)
    {
        if (Unparenthesised(expression) is InvocationExpressionSyntax call
            && model.GetSymbolInfo(call).Symbol is IMethodSymbol method
            && method.Name == "Day")
        {
            // A Day() from any type other than SpreadBuilder does not count.
            return Owner(method) == SpreadBuilderType;
        }

        return false;
    }

    /// <summary>
    /// A price or a contract assigned to a field after a position's order is
    /// sent, in the body that sends it. Locals are not flagged.
    /// </summary>
    private static IEnumerable<CompileDiagnostic> CopiesSetOnSend(SyntaxTree tree, SemanticModel model)
    {
        var flagged = new HashSet<AssignmentExpressionSyntax>();
        var calls = tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>()
            .Where(c => SendsPositionOrder(c, model));
        foreach (var send in calls)
        {
            var body = Body(send);
            if (body is null)
            {
                continue;
            }

            foreach (var assignment in body.DescendantNodes().OfType<AssignmentExpressionSyntax>())
            {
                // Only assignments after the send's end in the same body count, and each
                // assignment is flagged once even when several sends in the body precede it.
                if (assignment.SpanStart < send.Span.End || !flagged.Add(assignment))
                {
                    continue;
                }

                // A field of any type other than decimal, nullable decimal or an option contract
                // is left alone, and a const field cannot be assigned, so it is skipped.
                if (model.GetSymbolInfo(assignment.Left).Symbol is IFieldSymbol field
                    && !field.IsConst
                    && IsPriceOrContract(field.Type))
                {
                    yield return At(assignment, CopySetOnSend);
                }
            }
        }
    }

    private static IEnumerable<CompileDiagnostic> FillNetCopies(SyntaxTree tree, SemanticModel model)
    {
        var root = tree.GetRoot();
        // A strategy that sends no position order has no positions to misread, so a fill's net
        // copied into a field is then left unreported.
        if (!root.DescendantNodes().OfType<InvocationExpressionSyntax>()
                .Any(c => SendsPositionOrder(c, model)))
        {
            yield break;
        }

        foreach (var handler in root.DescendantNodes().OfType<MethodDeclarationSyntax>()
                     .Where(m => m.Identifier.Text == "OnFill"))
        {
            foreach (var assignment in handler.DescendantNodes().OfType<AssignmentExpressionSyntax>())
            {
                if (model.GetSymbolInfo(assignment.Left).Symbol is not IFieldSymbol)
                {
                    continue;
                }

                var reads = assignment.Right.DescendantNodesAndSelf().OfType<MemberAccessExpressionSyntax>();
                // Only NetPricePerUnit or NetPrice read from a Fill counts; members with those
                // names on other types are ignored.
                if (reads.Any(m => m.Name.Identifier.Text is "NetPricePerUnit" or "NetPrice"
                    && model.GetTypeInfo(m.Expression).Type?.ToDisplayString() == FillType))
                {
                    yield return At(assignment, FillNetCopied);
                }
            }
        }
    }

    /// <summary>
    /// An entry sent as a resting limit order in a file where nothing ever
    /// cancels: one cancel anywhere in the file credits the strategy with it.
    /// </summary>
    private static IEnumerable<CompileDiagnostic> EntriesNeverCancelled(SyntaxTree tree, SemanticModel model)
    {
        // A materialised list, since it is walked twice.
        var calls = tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>().ToList();
        // One cancel anywhere in the file clears every entry, with no check that it can reach the
        // entry in question.
        if (calls.Any(c => Cancels(c, model)))
        {
            yield break;
        }

        foreach (var call in calls
                     .Where(c => model.GetSymbolInfo(c).Symbol is IMethodSymbol { Name: "Open" } method
                                 && Owner(method) == OptionContextType)
                     .ToList())
        {
            var order = OrderArgument(call);
            if (order is not null && RestingLimit(order, model))
            {
                yield return At(call, EntryNeverCancelled);
            }
        }
    }

    /// <summary>
    /// A change sent as a resting limit order, with nothing anywhere that ever
    /// calls `Cancel` to stop one that has not filled: the matching failure to an
    /// unfilled entry, on the changes a rolling strategy makes. A cancel that can
    /// only reach an entry still opening does not count, and a change that
    /// trades only contracts the position already holds is not reported.
    /// </summary>
    private static IEnumerable<CompileDiagnostic> ChangesNeverCancelled(SyntaxTree tree, SemanticModel model)
    {
        // A materialised list, since it is walked twice.
        var calls = tree.GetRoot().DescendantNodes().OfType<InvocationExpressionSyntax>().ToList();
        // A cancel counts here only when it can reach more than an entry still opening; a cancel
        // guarded by `State == Opening` cannot clear a pending change.
        if (calls.Any(c => Cancels(c, model) && !CancelsOnlyAnEntry(c, model)))
        {
            yield break;
        }

        foreach (var call in calls)
        {
            if (model.GetSymbolInfo(call).Symbol is not IMethodSymbol { Name: "Change" } method
                || Owner(method) != PositionType)
            {
                continue;
            }

            var order = OrderArgument(call);
            if (order is null)
            {
                continue;
            }

            var builds = OrderBuilds(order, model);
            if (builds is null || builds.Count == 0)
            {
                continue;
            }

            // A change is reported only when every value its order can take is a resting limit,
            // and not every one trades only contracts already held.
            if (builds.All(build => IsRestingLimitBuild(build, model))
                && !builds.All(build => UsesOnlyHeldContracts(build, model)))
            {
                yield return At(call, ChangeNeverCancelled);
            }
        }
    }

    /// <summary>
    /// True when the only positions a cancel can reach are entries still
    /// opening: `pos.Cancel()` inside an `if` whose condition, or an `&amp;&amp;`
    /// conjunct of it, tests `pos.State == PositionState.Opening` for that very
    /// position. Such a cancel cannot clear a change to an open position.
    /// </summary>
    private static bool CancelsOnlyAnEntry(InvocationExpressionSyntax cancel, SemanticModel model)
    {
        if (model.GetSymbolInfo(cancel).Symbol is not IMethodSymbol method
            || Owner(method) != PositionType
            || cancel.Expression is not MemberAccessExpressionSyntax access
            || model.GetSymbolInfo(access.Expression).Symbol is not { } position)
        {
            return false;
        }

        // The nearest statement that runs the cancel decides; a member boundary
        // (local function, lambda, property body) ends the search, because the
        // enclosing structure belongs to a different handler.
        var inner = (SyntaxNode)cancel;
        foreach (var ancestor in cancel.Ancestors())
        {
            // The search stops at the nearest member, lambda or local function, since an if
            // outside it belongs to other code.
            if (ancestor is MemberDeclarationSyntax or AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax)
            {
                break;
            }

            // The cancel must be the if's statement itself or nested inside it. An else branch, or
            // code after the if, does not count, because the ReferenceEquals test needs the child
            // on the path to be the then-statement.
            if (ancestor is IfStatementSyntax { Statement: var statement } conditional
                && ReferenceEquals(statement, inner)
                && NeedsOpening(conditional.Condition, position, model))
            {
                return true;
            }

            inner = ancestor;
        }

        return false;
    }

    /// <summary>
    /// True when the expression forces the position to be in
    /// `PositionState.Opening` for an entry still working: the test itself, or a
    /// conjunction one of whose conjuncts is.
    /// </summary>
    private static bool NeedsOpening(ExpressionSyntax condition, ISymbol position, SemanticModel model)
    {
        switch (Unparenthesised(condition))
        {
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.LogicalAndExpression } conjunction:
                // Either side of an && is enough, since the whole condition can only be true when
                // that side is. An || would not force Opening, so it is not followed.
                return NeedsOpening(conjunction.Left, position, model) || NeedsOpening(conjunction.Right, position, model);
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.EqualsExpression } equality:
                return StateOf(equality.Left, position, model) && IsOpening(equality.Right, model)
                    || StateOf(equality.Right, position, model) && IsOpening(equality.Left, model);
            case BinaryExpressionSyntax { RawKind: (int)SyntaxKind.IsExpression } typed:
                return StateOf(typed.Left, position, model) && IsOpening(typed.Right, model);
            case IsPatternExpressionSyntax { Pattern: ConstantPatternSyntax constant } pattern:
                return StateOf(pattern.Expression, position, model) && IsOpening(constant.Expression, model);
        }

        return false;
    }

    /// <summary>True for `pos.State` on the exact position the cancel reaches.</summary>
    private static bool StateOf(ExpressionSyntax expression, ISymbol position, SemanticModel model)
    {
        if (Unparenthesised(expression) is MemberAccessExpressionSyntax
            {
                Name.Identifier.Text: "State",
            } access
            && model.GetSymbolInfo(access).Symbol is IPropertySymbol property
            && property.ContainingType.ToDisplayString() == PositionType)
        {
            // The State must be read from the same symbol the cancel is called on; a test on some
            // other position does not guard this cancel.
            return SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(access.Expression).Symbol, position);
        }

        return false;
    }

    private static bool IsOpening(ExpressionSyntax expression, SemanticModel model) =>
        model.GetSymbolInfo(Unparenthesised(expression)).Symbol is IFieldSymbol { Name: "Opening" } field
        && field.ContainingType.ToDisplayString() == PositionStateType;

    /// <summary>
    /// True when every leg of a build is the `Contract` of a position leg, so
    /// the change trades only contracts the position already holds.
    /// </summary>
    private static bool UsesOnlyHeldContracts(ExpressionSyntax build, SemanticModel model)
    {
        var legs = new List<ExpressionSyntax>();
        var current = Unparenthesised(build);
        while (current is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax callee } invocation
            && model.GetSymbolInfo(invocation).Symbol is IMethodSymbol chaining
            && Owner(chaining) == SpreadBuilderType)
        {
            switch (chaining.Name)
            {
                case "Buy":
                case "Sell":
                    if (LegArgument(invocation) is { } leg)
                    {
                        legs.Add(leg);
                    }

                    break;
            }

            current = Unparenthesised(callee.Expression);
        }

        // An empty build counts as not held, so a change with no Buy or Sell legs found is still
        // reported.
        return legs.Count > 0 && legs.All(leg =>
            Unparenthesised(leg) is MemberAccessExpressionSyntax { Name.Identifier.Text: "Contract" } access
            && model.GetTypeInfo(access.Expression).Type is { } type
            && type.WithNullableAnnotation(NullableAnnotation.NotAnnotated).ToDisplayString() == PositionLegType);
    }

    private static ExpressionSyntax? LegArgument(InvocationExpressionSyntax call)
    {
        var arguments = call.ArgumentList.Arguments;
        // A leg is taken from the argument named `contract:`, otherwise the first unnamed one; a
        // call with only other named arguments yields none.
        var argument = arguments.FirstOrDefault(a => a.NameColon?.Name.Identifier.Text == "contract")
            ?? arguments.FirstOrDefault(a => a.NameColon is null);
        return argument?.Expression;
    }

    /// <summary>
    /// True for an invocation that cancels a position or a submitted order:
    /// `pos.Cancel()` or `ctx.Cancel(orderId)` â€” and nothing else, so
    /// `CancelAll()` and a position's own `Close()` do not count.
    /// </summary>
    private static bool Cancels(InvocationExpressionSyntax call, SemanticModel model)
    {
        var symbol = model.GetSymbolInfo(call).Symbol;
        return symbol is IMethodSymbol { Name: "Cancel" } method
            && Owner(method) is PositionType or StrategyContextType;
    }

    /// <summary>
    /// The order argument of a send: named `order:`, otherwise the first
    /// unnamed argument.
    /// </summary>
    private static ExpressionSyntax? OrderArgument(InvocationExpressionSyntax call)
    {
        var arguments = call.ArgumentList.Arguments;
        // As for legs, a named `order:` argument wins over position, so a reordered named call
        // still finds its order.
        var argument = arguments.FirstOrDefault(a => a.NameColon?.Name.Identifier.Text == "order")
            ?? arguments.FirstOrDefault(a => a.NameColon is null);
        return argument?.Expression;
    }

    /// <summary>True when every build the order handed to the context ends resting.</summary>
    private static bool RestingLimit(ExpressionSyntax order, SemanticModel model)
    {
        var builds = OrderBuilds(order, model);
        return builds is not null
            && builds.Count > 0
            && builds.All(build => IsRestingLimitBuild(build, model));
    }

    /// <summary>
    /// The expressions an order argument holds: the argument itself, or every
    /// initializer of and assignment to the local it names, in the body that
    /// holds it. Null when the name is not a local.
    /// </summary>
    private static List<ExpressionSyntax>? OrderBuilds(ExpressionSyntax order, SemanticModel model)
    {
        if (order is not IdentifierNameSyntax identifier)
        {
            // An expression that is not a bare name is its own only build; a field, parameter or
            // property name returns null, because its values cannot be traced in this body.
            return [order];
        }

        if (model.GetSymbolInfo(identifier).Symbol is not ILocalSymbol local)
        {
            return null;
        }

        if (Body(identifier) is not { } body)
        {
            return null;
        }

        // Every initializer and assignment of the local within its body is collected, whatever
        // their order, so a value set only on some paths still counts.
        return body.DescendantNodes().OfType<VariableDeclaratorSyntax>()
                .Where(d => d.Initializer is not null
                    && SymbolEqualityComparer.Default.Equals(model.GetDeclaredSymbol(d), local))
                .Select(d => d.Initializer!.Value)
                .Concat(body.DescendantNodes().OfType<AssignmentExpressionSyntax>()
                    .Where(a => SymbolEqualityComparer.Default.Equals(model.GetSymbolInfo(a.Left).Symbol, local))
                    .Select(a => a.Right))
                .ToList();
    }

    /// <summary>
    /// True for `new SpreadBuilder(...).Buy(...).Sell(...).Xx()...` ending in a
    /// `Day`/`Gtc` lifetime call, with `ForCredit`/`ForDebit` limits and no
    /// `StopAt`.
    /// </summary>
    private static bool IsRestingLimitBuild(ExpressionSyntax expression, SemanticModel model)
    {
        var names = new List<string>();
        var current = Unparenthesised(expression);
        while (current is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax callee } invocation
            && model.GetSymbolInfo(invocation).Symbol is IMethodSymbol chaining
            && Owner(chaining) == SpreadBuilderType)
        {
            names.Add(chaining.Name);
            current = Unparenthesised(callee.Expression);
        }

        if (current is not ObjectCreationExpressionSyntax creation
            || model.GetTypeInfo(creation).Type?.ToDisplayString() != SpreadBuilderType
            || names.Count == 0
            || names[0] is not ("Day" or "Gtc"))
        {
            return false;
        }

        // A limit is needed to rest; a build that also sets a stop is not reported.
        return names.Any(n => n is "ForCredit" or "ForDebit" or "ForCreditPerOrder" or "ForDebitPerOrder")
            && !names.Any(n => n is "StopAt" or "StopAtPerOrder");
    }

    private static ExpressionSyntax Unparenthesised(ExpressionSyntax expression)
    {
        while (expression is ParenthesizedExpressionSyntax parenthesized)
        {
            expression = parenthesized.Expression;
        }

        return expression;
    }

    /// <summary>
    /// True for a call that puts a position's order on the wire in any
    /// callback: a plan opening, a change or a close.
    /// </summary>
    private static bool SendsPositionOrder(InvocationExpressionSyntax call, SemanticModel model)
    {
        if (model.GetSymbolInfo(call).Symbol is not IMethodSymbol method)
        {
            return false;
        }

        return Owner(method) == OptionContextType && method.Name == "Open"
            || Owner(method) == PositionType && method.Name is "Change" or "CloseWith" or "Close";
    }

    private static SyntaxNode? Body(SyntaxNode node) => node.Ancestors().FirstOrDefault(a =>
        a is BaseMethodDeclarationSyntax or LocalFunctionStatementSyntax
            or AnonymousFunctionExpressionSyntax or AccessorDeclarationSyntax);

    /// <summary>True for a decimal, nullable or not, or an option contract.</summary>
    private static bool IsPriceOrContract(ITypeSymbol type)
    {
        if (type is INamedTypeSymbol { OriginalDefinition.SpecialType: SpecialType.System_Nullable_T })
        {
            // A nullable value type is unwrapped, so `decimal?` counts as a price just like
            // `decimal`.
            type = ((INamedTypeSymbol)type).TypeArguments[0];
        }

        return type.SpecialType == SpecialType.System_Decimal
            || type.WithNullableAnnotation(NullableAnnotation.NotAnnotated).ToDisplayString() == ContractType;
    }

    private static string AtmIvBand(string band) =>
        "This strategy declares AtmIv history, and its band (" + band + $") streams no expiry on one side of {AtmIvTargetDte} days on most days. AtmIvCalculator.FromChain reads ATM IV at {AtmIvTargetDte} days by interpolating between an expiry on each side of it, so on those days it returns null, and an IV-rank gate that returns on null never opens: one SPY ratio spread with `NearestExpiries(45)` placed no order in 18 months. " + $"Add a target at {AtmIvBelowTarget} days or under and one at {AtmIvAboveTarget} or over, as in " + "`u.NearestExpiries(27, 34, 45)`. If the strategy never calls FromChain, this does not apply.";

    /// <summary>
    /// The band as the strategy streams it â€” its expiry targets where it names
    /// them, otherwise its DTE window â€” when an AtmIv history spec is declared
    /// and the band has no expiry on one side of the 30-day target that
    /// `FromChain` needs.
    /// </summary>
    private static string? AtmIvBandMisses(HistorySpec? history, OptionSelector? streamed)
    {
        if (history is null
            || !history.Series.HasFlag(HistorySeries.AtmIv)
            || streamed is null)
        {
            return null;
        }

        if (streamed.HasNearestExpiries)
        {
            var targets = streamed.NearestDteTargets;
            // The targets must include one at 27 or under and one at 33 or over, so an expiry
            // falls on each side of 30: for example (27, 34, 45) passes and (45) alone does not.
            var flanksTarget = targets.Any(t => t <= AtmIvBelowTarget)
                && targets.Any(t => t >= AtmIvAboveTarget);
            return flanksTarget ? null : "`NearestExpiries(" + string.Join(", ", targets) + ")`";
        }

        // A missing DteMin counts as 0. A window with no targets covers 30 only when min is below
        // 30 and max above it, so DTE 0 to 30 is reported.
        var min = streamed.DteMin ?? 0;
        var max = streamed.MaxDaysToExpiry;
        return min < AtmIvTargetDte && max > AtmIvTargetDte ? null : $"DTE {min} to {max}";
    }

    /// <summary>True when the date a strategy measures its expiry from is sent through `.AddDays(`.</summary>
    private static bool StartsFromAddDays(InvocationExpressionSyntax call, SemanticModel model)
    {
        var first = call.ArgumentList.Arguments.FirstOrDefault()?.Expression;
        // Only a first argument that is itself an AddDays call is caught; a shifted date stored in
        // a local first is not.
        return first is InvocationExpressionSyntax chained
            && model.GetSymbolInfo(chained).Symbol is IMethodSymbol { Name: "AddDays" };
    }

    /// <summary>True when the symbols the call reads are declared inside the loop holding it.</summary>
    private static bool PerRecord(InvocationExpressionSyntax call, SemanticModel model)
    {
        // Without a loop, an enclosing lambda serves as the scope, so a per-item lambda is treated
        // like a loop body.
        var scope = EnclosingLoop(call) ?? (SyntaxNode?)call.FirstAncestorOrSelf<LambdaExpressionSyntax>();
        return scope is not null
            && call.ArgumentList.Arguments.Any(argument => argument.Expression.DescendantNodesAndSelf()
                .OfType<IdentifierNameSyntax>()
                .Select(id => model.GetSymbolInfo(id).Symbol)
                .Any(symbol => symbol is ILocalSymbol or IParameterSymbol
                    && symbol.DeclaringSyntaxReferences.Any(r => scope.Span.Contains(r.Span))));
    }

    /// <summary>The loop statement syntax enclosing a node, stopping at method boundaries.</summary>
    private static StatementSyntax? EnclosingLoop(SyntaxNode node)
    {
        for (var current = node.Parent; current is not null; current = current.Parent)
        {
            switch (current)
            {
                // The nearest loop is returned; a lambda, local function or member found first
                // ends the search, since a loop outside it runs other code.
                case ForEachStatementSyntax or ForStatementSyntax or WhileStatementSyntax or DoStatementSyntax:
                    return (StatementSyntax)current;
                case AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax or MemberDeclarationSyntax:
                    return null;
            }
        }

        return null;
    }

    /// <summary>
    /// `ctx.Volatility.Latest(VolatilityIndex.Vix)?.Value` with nothing that
    /// handles the reading being missing: the conditional yields null when there
    /// is no reading, and the code after the comparison then runs as if the gate
    /// had passed or, with `??`, on a made-up value.
    /// </summary>
    public static IReadOnlyList<CompileDiagnostic> VixGates(CSharpCompilation compilation, SyntaxTree tree)
    {
        var model = compilation.GetSemanticModel(tree);
        var diagnostics = new List<CompileDiagnostic>();
        foreach (var conditional in tree.GetRoot().DescendantNodes().OfType<ConditionalAccessExpressionSyntax>())
        {
            // TrimEnd('?') lets a nullable reading type match the plain type name.
            if (model.GetTypeInfo(conditional.Expression).Type?.ToDisplayString().TrimEnd('?') != VolatilityReadingType
                || conditional.WhenNotNull is not MemberBindingExpressionSyntax { Name.Identifier.Text: "Value" })
            {
                continue;
            }

            if (LetsAMissingReadingThrough(conditional))
            {
                diagnostics.Add(At(conditional, VixGateThroughNull));
            }
        }

        return diagnostics;
    }

    /// <summary>
    /// True when a missing reading gets past the gate: the reading is the left
    /// side of a `??`, or it is compared in an `if` whose body starts by leaving
    /// (return, continue, break), so a null falls through to the code after it.
    /// </summary>
    private static bool LetsAMissingReadingThrough(ConditionalAccessExpressionSyntax access)
    {
        var expression = (SyntaxNode)access;
        while (expression.Parent is ParenthesizedExpressionSyntax parenthesized)
        {
            expression = parenthesized;
        }

        // `reading?.Value ?? x` is always reported, whatever x is, because it replaces a missing
        // reading with a value.
        if (expression.Parent is BinaryExpressionSyntax coalesce
            && coalesce.RawKind == (int)SyntaxKind.CoalesceExpression
            && ReferenceEquals(coalesce.Left, expression))
        {
            return true;
        }

        if (expression.Parent is not BinaryExpressionSyntax
            {
                RawKind:
                    (int)SyntaxKind.GreaterThanExpression
                    or (int)SyntaxKind.GreaterThanOrEqualExpression
                    or (int)SyntaxKind.LessThanExpression
                    or (int)SyntaxKind.LessThanOrEqualExpression,
            } comparison)
        {
            return false;
        }

        SyntaxNode comparisonExpression = comparison;
        while (comparisonExpression.Parent is ParenthesizedExpressionSyntax parenthesized)
        {
            comparisonExpression = parenthesized;
        }

        if (comparisonExpression.Parent is not IfStatementSyntax { Condition: var condition } conditional
            || !ReferenceEquals(condition, comparisonExpression))
        {
            return false;
        }

        // Only the first statement of a block is read; an if whose block starts with a return is
        // treated as a gate whatever follows it.
        var statement = conditional.Statement is BlockSyntax { Statements: [var only, ..] }
            ? only
            : conditional.Statement;
        // A comparison whose if does something other than leave is not reported, nor one outside
        // an if condition.
        return statement is ReturnStatementSyntax or ContinueStatementSyntax or BreakStatementSyntax;
    }

    /// <summary>
    /// ReducedFrom maps an extension method called as an instance method back to its static
    /// declaration, and OriginalDefinition strips generic construction, so the owner is the
    /// declaring type's name in both call forms. An unowned symbol gives the empty string, which
    /// matches no type constant.
    /// </summary>
    private static string Owner(IMethodSymbol method) =>
        (method.ReducedFrom ?? method).OriginalDefinition.ContainingType?.ToDisplayString() ?? string.Empty;

    private static CompileDiagnostic At(SyntaxNode node, string message)
    {
        // Roslyn's line span is zero-based, so one is added to both line and column; a diagnostic
        // on the file's first character reads 1:1.
        var line = node.GetLocation().GetLineSpan().StartLinePosition;
        return new CompileDiagnostic(Warning, Id, message, line.Line + 1, line.Character + 1);
    }
}
