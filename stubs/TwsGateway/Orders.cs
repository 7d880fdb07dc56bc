// Part of the stand-in for the Interactive Brokers gateway (see Program.cs).
using System.Globalization;
using ElsaLor.Ibkr.Wire;

namespace TwsGateway;

/// <summary>
/// The order book and the one paper account. Orders rest until the market reaches them: a limit
/// against the side it trades on (a combo against the sum of its legs' sides), a market order at
/// once, a stop once the midpoint crosses its trigger (then as a market or limit order). A fill
/// executes every leg at its quote, charges 0.65 a contract (0.005 a share, 1.00 at least), moves
/// cash and positions, and reports executions, commissions and the Filled status. Net liquidation
/// is cash plus positions at their marks; the daily P&amp;L counts from the day's first reading.
/// </summary>
public sealed partial class GatewayServer
{
    readonly string _account;
    double _cash = 1_000_000;
    readonly double _startingCash = 1_000_000;
    readonly Dictionary<int, (Listing Listing, decimal Quantity, double AvgCost)> _positions = [];
    readonly Dictionary<int, WorkingOrder> _orders = [];
    int _nextOrderId = 1;
    int _nextExecId;
    (DateOnly Day, double NetLiq) _dayStart;

    sealed class WorkingOrder
    {
        public required int Id { get; init; }
        public required Session Owner { get; init; }
        public required List<(Listing Listing, int Ratio, bool Buy)> Legs { get; init; }
        public required string SecType { get; init; }
        public required string Symbol { get; init; }
        public required string TradingClass { get; init; }
        public required bool Buy { get; set; }
        public decimal Quantity { get; set; }
        public string Type { get; set; } = "";
        public double Limit { get; set; }
        public double Trigger { get; set; }
        public string Tif { get; set; } = "";
        public string Status { get; set; } = "Submitted";
        public bool Triggered { get; set; }
    }

    sealed record Execution(string ExecId, int OrderId, int ClientId, Listing Listing, bool Buy, decimal Shares,
        double Price, double Commission, string Time);

    /// <summary>A new order id rests or fills; a working id is modified (price, quantity, type) and checked again.</summary>
    void PlaceOrder(Session s, TwsFieldReader r, DateTimeOffset now)
    {
        var id = r.ReadInt();
        var contract = ReadContract(r);
        r.ReadString(); r.ReadString(); // secIdType, secId
        var buy = r.ReadString() == "BUY";
        var quantity = r.ReadDecimal();
        var type = r.ReadString();
        var limit = r.ReadDoubleMax();
        var trigger = r.ReadDoubleMax();
        var tif = r.ReadString();
        for (var i = 0; i < 13; i++) r.ReadString(); // ocaGroup through hidden
        _nextOrderId = Math.Max(_nextOrderId, id + 1);

        if (!_orders.TryGetValue(id, out var order))
        {
            var legs = new List<(Listing Listing, int Ratio, bool Buy)>();
            if (contract.SecType == "BAG")
                for (var n = r.ReadInt(); n > 0; n--)
                {
                    var (conId, ratio, action) = (r.ReadInt(), r.ReadInt(), r.ReadString());
                    r.ReadString(); r.ReadInt(); r.ReadInt(); r.ReadString(); r.ReadInt();
                    if (Market.Listed(conId) is { } leg) legs.Add((leg, ratio, action == "BUY"));
                    else legs.Clear();
                }
            else if (Find(contract, now) is [var single]) legs.Add((single, 1, true));
            if (legs.Count == 0)
            {
                Error(s, id, 200, NoDefinition);
                s.Send(3, id, "Inactive", 0, quantity, 0, id, 0, 0, s.ClientId, "", 0);
                return;
            }
            order = new WorkingOrder
            {
                Id = id, Owner = s, Legs = legs, SecType = contract.SecType, Symbol = legs[0].Listing.Symbol,
                TradingClass = contract.SecType == "BAG" ? legs[0].Listing.Symbol : legs[0].Listing.TradingClass, Buy = buy,
            };
            _orders[id] = order;
        }
        else if (order.Status != "Submitted") return;
        (order.Buy, order.Quantity, order.Type, order.Limit, order.Trigger, order.Tif) = (buy, quantity, type, limit, trigger, tif);

        // A combo's limit is its signed net (a credit is negative), so only a single contract's buy
        // limit must be positive.
        if (order.SecType != "BAG" && type == "LMT" && buy && limit <= 0)
        {
            Error(s, id, 201, "Order rejected - reason:The limit price must be greater than zero.");
            Report(order, "Inactive", 0);
            return;
        }
        Report(order, "Submitted", 0);
        Work(order, now);
    }

    void CancelOrder(int id)
    {
        if (!_orders.TryGetValue(id, out var order) || order.Status != "Submitted") return;
        Error(order.Owner, id, 202, "Order Canceled - reason:");
        Report(order, "Cancelled", 0);
    }

    void WorkOrders(DateTimeOffset now)
    {
        foreach (var order in _orders.Values.Where(o => o.Status == "Submitted").ToList()) Work(order, now);
    }

    /// <summary>The net a fill would trade at now (per unit, a combo signed by leg), and the midpoint net.</summary>
    static (double Net, double Mid) Nets(WorkingOrder o, DateTimeOffset now) =>
        (o.Legs.Sum(l => (l.Buy ? 1 : -1) * l.Ratio * Market.Price(l.Listing, l.Buy == o.Buy, now)),
         o.Legs.Sum(l => (l.Buy ? 1 : -1) * l.Ratio * Market.Mark(l.Listing, now)));

    void Work(WorkingOrder o, DateTimeOffset now)
    {
        var (net, mid) = Nets(o, now);
        if (o.Type is "STP" or "STP LMT")
            o.Triggered |= o.Buy ? mid >= o.Trigger : mid <= o.Trigger;
        var marketable = o.Type switch
        {
            "MKT" => true,
            "STP" => o.Triggered,
            "LMT" or "STP LMT" => (o.Type == "LMT" || o.Triggered) && (o.Buy ? net <= o.Limit + 1e-9 : net >= o.Limit - 1e-9),
            _ => false,
        };
        if (marketable) Fill(o, now);
    }

    void Fill(WorkingOrder o, DateTimeOffset now)
    {
        var time = now.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
        var net = 0.0;
        foreach (var (l, ratio, legBuy) in o.Legs)
        {
            var buy = legBuy == o.Buy;
            var price = Market.Price(l, buy, now);
            var shares = ratio * o.Quantity;
            var commission = l.IsOption ? 0.65 * (double)shares : Math.Max(1, 0.005 * (double)shares);
            var exec = new Execution($"0000e0d5.{++_nextExecId:x8}.01.01", o.Id, o.Owner.ClientId, l, buy, shares, price, commission, time);
            net += (legBuy ? 1 : -1) * ratio * price;
            Book(l, buy ? shares : -shares, price, commission);
            SendExecution(o.Owner, exec);
        }
        Report(o, "Filled", net);
    }

    /// <summary>Cash pays for the trade and its commission; the position's average cost follows the shares added.</summary>
    void Book(Listing l, decimal signed, double price, double commission)
    {
        _cash -= (double)signed * price * l.Size + commission;
        var (_, held, avg) = _positions.GetValueOrDefault(l.ConId, (l, 0m, 0));
        var now = held + signed;
        if (now == 0) _positions.Remove(l.ConId);
        else
            _positions[l.ConId] = (l, now, Math.Sign(held) == -Math.Sign(signed) && Math.Sign(now) == Math.Sign(held)
                ? avg
                : Math.Sign(held) == Math.Sign(signed)
                    ? (avg * (double)Math.Abs(held) + price * l.Size * (double)Math.Abs(signed)) / (double)Math.Abs(now)
                    : price * l.Size);
    }

    void Report(WorkingOrder o, string status, double avgPrice)
    {
        o.Status = status;
        var filled = status == "Filled" ? o.Quantity : 0;
        SendOpenOrder(o.Owner, o);
        o.Owner.Send(3, o.Id, status, filled, o.Quantity - filled, avgPrice, o.Id, 0, avgPrice, o.Owner.ClientId, "", 0);
    }

    /// <summary>openOrder as the gateway lays it out: the contract, the order's own fields, defaults up to the status (field 85).</summary>
    void SendOpenOrder(Session s, WorkingOrder o)
    {
        var f = new object?[86];
        var single = o.SecType == "BAG" ? null : o.Legs[0].Listing;
        object?[] head = [5, o.Id, single?.ConId ?? 0, o.Symbol, o.SecType, single?.Expiry, single?.Strike ?? 0, single?.Right,
            single?.Multiplier, "SMART", "USD", single?.LocalSymbol, o.TradingClass, o.Buy ? "BUY" : "SELL", o.Quantity, o.Type,
            o.Limit, o.Trigger, o.Tif, "", _account];
        head.CopyTo(f, 0);
        f[85] = o.Status;
        s.Send(f);
    }

    void SendExecution(Session s, Execution e)
    {
        var l = e.Listing;
        s.Send(11, -1, e.OrderId, l.ConId, l.Symbol, l.SecType, l.Expiry, l.Strike, l.Right, l.Multiplier, l.Exchange, "USD",
            l.LocalSymbol, l.TradingClass, e.ExecId, e.Time, _account, "CBOE", e.Buy ? "BOT" : "SLD", e.Shares, e.Price, e.OrderId,
            e.ClientId, 0, e.Shares, e.Price);
        s.Send(59, 1, e.ExecId, e.Commission, "USD", double.MaxValue);
    }

    void Positions(Session s, DateTimeOffset now)
    {
        foreach (var (l, quantity, avg) in _positions.Values)
            s.Send(61, 3, _account, l.ConId, l.Symbol, l.SecType, l.Expiry, l.Strike, l.Right, l.Multiplier, l.Exchange, "USD",
                l.LocalSymbol, l.TradingClass, quantity, avg);
        s.Send(62, 1);
    }

    double NetLiquidation(DateTimeOffset now) =>
        _cash + _positions.Values.Sum(p => (double)p.Quantity * Market.Mark(p.Listing, now) * p.Listing.Size);

    void AccountSummary(Session s, int reqId, DateTimeOffset now)
    {
        s.Send(63, 1, reqId, _account, "NetLiquidation", Math.Round(NetLiquidation(now), 2), "USD");
        s.Send(64, 1, reqId);
    }

    /// <summary>
    /// Daily P&amp;L from the day's first net liquidation; unrealized against the positions' cost,
    /// realized as the rest of the change since the start.
    /// </summary>
    void SendPnl(DateTimeOffset now)
    {
        var netLiq = NetLiquidation(now);
        if (_dayStart.Day != Market.Today(now)) _dayStart = (Market.Today(now), netLiq);
        var cost = _positions.Values.Sum(p => (double)p.Quantity * p.AvgCost);
        var unrealized = netLiq - _cash - cost;
        foreach (var s in _sessions)
            foreach (var (reqId, account) in s.PnlLines.Where(p => p.Value == _account))
                s.Send(94, reqId, netLiq - _dayStart.NetLiq, unrealized, _cash + cost - _startingCash);
    }
}
