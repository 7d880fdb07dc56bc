using ElsaLor.Core.Orders;

namespace ElsaLor.Options;

public sealed partial class SpreadBuilder
{
    /// <summary>
    /// The order: per-contract nets scaled by the package's units, a market order when
    /// <see cref="AtMarket"/> was asked, a stop or stop-limit when a trigger is set, else a limit.
    /// </summary>
    private Order Build(TimeInForce timeInForce)
    {
        if (_legs.Count == 0)
            throw new InvalidOperationException("A spread needs at least one leg: call Buy or Sell first.");

        var units = SpreadUnits.Of(_legs.Select(l => l.SignedQuantity));
        var net = ToOrderNet(_netLimit, _netLimitPerOrder, units);
        var stop = ToOrderNet(_stopTrigger, _stopTriggerPerOrder, units);
        var type = _atMarket ? OrderType.Market
            : stop is null ? OrderType.Limit
            : net is null ? OrderType.Stop
            : OrderType.StopLimit;
        if (type == OrderType.Limit && net is null)
            throw new InvalidOperationException("The spread has no price: call ForCredit, ForDebit, StopAt or AtMarket.");

        return Order.Create(_legs.ToArray(), net ?? 0m, type, timeInForce, stop);
    }
}
