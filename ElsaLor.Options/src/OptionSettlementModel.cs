using ElsaLor.Core.Execution;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Options;

/// <summary>
/// Settles the options a backtest holds. An expiring contract is closed at its intrinsic value
/// against the underlying's close. Where the underlying's options are American-style, a short leg
/// whose bid is at or below its intrinsic value at the close is assigned: it is closed at intrinsic,
/// which stands in for taking the shares and selling them at once.
/// </summary>
public sealed class OptionSettlementModel(OptionUnderlying underlying) : ISettlementModel<OptionMarket>
{
    public IReadOnlyList<Fill> SettleExpiring(IPortfolio portfolio, OptionMarket market, DateOnly settledThrough, DateTimeOffset now) =>
        Held(portfolio)
            .Where(h => h.Contract.Expiry <= settledThrough)
            .Select(h => Close(h.Contract, h.Quantity, Intrinsic(h.Contract, market.Underlying), now, FillOrigin.Settlement))
            .ToList();

    public IReadOnlyList<EarlyAssignment> AssignEarly(IPortfolio portfolio, OptionMarket market, DateOnly settledThrough, DateTimeOffset now)
    {
        if (!underlying.CanBeAssignedEarly) return [];

        var assigned = new List<EarlyAssignment>();
        foreach (var (contract, quantity) in Held(portfolio))
        {
            // Expiring contracts settle instead; only an in-the-money short is worth exercising.
            if (quantity >= 0 || contract.Expiry <= settledThrough) continue;
            var intrinsic = Intrinsic(contract, market.Underlying);
            if (intrinsic <= 0m || market.GetQuote(contract)?.Bid is not { } bid || bid > intrinsic) continue;

            var shares = -quantity * (int)contract.Multiplier;
            assigned.Add(new EarlyAssignment(
                Close(contract, quantity, intrinsic, now, FillOrigin.Assignment),
                new AssignmentNotice(contract, -quantity, underlying.Instrument,
                    contract.Right == Right.Call ? -shares : shares, false)));
        }
        return assigned;
    }

    private static IEnumerable<(OptionContract Contract, int Quantity)> Held(IPortfolio portfolio) =>
        portfolio.Positions.Values
            .Where(p => p.IsOpen && p.Instrument is OptionContract)
            .Select(p => ((OptionContract)p.Instrument, p.Quantity))
            .ToList();

    private static decimal Intrinsic(OptionContract contract, decimal spot) =>
        contract.Right == Right.Call ? Math.Max(0m, spot - contract.Strike) : Math.Max(0m, contract.Strike - spot);

    private static Fill Close(OptionContract contract, int held, decimal price, DateTimeOffset now, FillOrigin origin) =>
        new(Guid.NewGuid(), now, [new LegFill(contract, -held, price)], -held * price, 0m) { Origin = origin };
}
