using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using ElsaLor.Contracts;

namespace ElsaLor.Strategies.Compilation;

/// <summary>
/// Writes the disclosures read off the strategy's own code rather than its declarations: the
/// orders it builds and what it consults. Every line named "detected" says the code can do it,
/// not that a run will: a sale found here may be a close, and a branch may never be taken.
/// </summary>
internal static class DetectedDisclosures
{
    private const string SpreadBuilderType = "ElsaLor.Options.SpreadBuilder";
    private const string StrategyContextType = "ElsaLor.Core.Strategies.IStrategyContext";
    private const string OrderTypeType = "ElsaLor.Core.Orders.OrderType";

    /// <summary>
    /// The statements, the largest quantity the orders pin (null when any quantity is computed,
    /// since then nothing is pinned) and whether the code reads the economic-event calendar.
    /// </summary>
    public static (IReadOnlyList<StrategyDisclosure> Statements, int? MaxQuantityLiteral, bool? UsesEconomicEvents) For(
        CSharpCompilation compilation, SyntaxTree tree)
    {
        var model = compilation.GetSemanticModel(tree);
        // Legs keyed by the builder they are added to: a `new SpreadBuilder()` or the variable holding one.
        var orders = new Dictionary<object, Order>();
        var quantities = new List<int?>();
        bool market = false, stop = false, events = false;

        foreach (var node in tree.GetRoot().DescendantNodes())
        {
            if (node is InvocationExpressionSyntax call)
            {
                if (model.GetSymbolInfo(call).Symbol is not IMethodSymbol method || Owner(method) != SpreadBuilderType) { continue; }
                switch (method.Name)
                {
                    case "AtMarket": market = true; break;
                    case "StopAt" or "StopAtPerOrder": stop = true; break;
                    case "Buy" or "Sell":
                        var quantity = Quantity(call, model);
                        quantities.Add(quantity);
                        var builder = BuilderOf(call, model);
                        if (!orders.TryGetValue(builder, out var order)) { orders[builder] = order = new Order(); }
                        order.Add(method.Name == "Sell", quantity);
                        break;
                }
            }
            else if (node is SimpleNameSyntax { Identifier.ValueText: "Events" or "Market" or "Stop" or "StopLimit" } name)
            {
                // The spelling is tested first, so the model is asked only about names that could match.
                var symbol = model.GetSymbolInfo(name).Symbol;
                if (symbol is IPropertySymbol { Name: "Events" } && Owner(symbol) == StrategyContextType) { events = true; }
                if (symbol is IFieldSymbol field && Owner(field) == OrderTypeType)
                {
                    market |= field.Name == "Market";
                    stop |= field.Name != "Market";
                }
            }
        }

        var statements = new List<StrategyDisclosure>();
        if (market)
        {
            statements.Add(Detected("Sends market orders, which fill at whatever price the market offers at that moment."));
        }
        if (orders.Values.Any(o => o.Sells > 0 && o.Buys == 0))
        {
            statements.Add(Detected("Has an order that sells options and buys none: unless it closes a long position, the sale is uncovered."));
        }
        if (orders.Values.Any(o => o.Sells > 0 && o.Buys > 0 && o.Sold > o.Bought))
        {
            statements.Add(Detected("Has an order that sells more contracts than it buys, so part of the sale is uncovered."));
        }
        if (!stop && orders.Values.Any(o => o.Sells > 0))
        {
            statements.Add(Detected("Sells options and never places a stop order: a loss is limited only by its own exits."));
        }

        int? maxQuantity = quantities.Count > 0 && quantities.All(q => q is not null) ? quantities.Max() : null;
        return (statements, maxQuantity, events);
    }

    private static StrategyDisclosure Detected(string text) => new("detected", text, true);

    /// <summary>
    /// The leg's quantity when it is a constant: the <c>quantity</c> argument, named or second, or
    /// its default of 1 when left out.
    /// </summary>
    private static int? Quantity(InvocationExpressionSyntax call, SemanticModel model)
    {
        var args = call.ArgumentList.Arguments;
        var arg = args.FirstOrDefault(a => a.NameColon?.Name.Identifier.ValueText == "quantity")
            ?? (args.Count > 1 && args[1].NameColon is null ? args[1] : null);
        if (arg is null) { return 1; }
        return model.GetConstantValue(arg.Expression) is { HasValue: true, Value: int quantity } ? quantity : null;
    }

    /// <summary>
    /// Walks a fluent chain down to the builder it started from: the creation node itself, or the
    /// symbol of the variable, field or call the chain starts on.
    /// </summary>
    private static object BuilderOf(InvocationExpressionSyntax call, SemanticModel model)
    {
        ExpressionSyntax receiver = call;
        while (receiver is InvocationExpressionSyntax { Expression: MemberAccessExpressionSyntax access })
        {
            receiver = access.Expression;
        }
        if (receiver is ObjectCreationExpressionSyntax or ImplicitObjectCreationExpressionSyntax) { return receiver; }
        return model.GetSymbolInfo(receiver).Symbol ?? (object)receiver;
    }

    /// <summary>Display name of the type a member belongs to.</summary>
    private static string Owner(ISymbol symbol) => symbol.OriginalDefinition.ContainingType?.ToDisplayString() ?? string.Empty;

    /// <summary>The legs one builder adds: counts, and contract totals while every quantity is a constant.</summary>
    private sealed class Order
    {
        public int Sells;
        public int Buys;
        public int? Sold = 0;
        public int? Bought = 0;

        public void Add(bool sell, int? quantity)
        {
            if (sell) { Sells++; Sold += quantity; }
            else { Buys++; Bought += quantity; }
        }
    }
}
