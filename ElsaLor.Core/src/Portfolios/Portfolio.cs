using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;

namespace ElsaLor.Core.Portfolios;

/// <summary>
/// The account book: cash, realized P&amp;L net of commission, and every position ever held (closed
/// ones stay at zero). Equity marks the open positions with <see cref="MarkPrice"/>; when any of
/// them has no usable mark, or the mark check finds marks the book could not have shown, the whole
/// book is held at its last good marks (a position never marked at its entry price), so every leg
/// is priced at the same instant.
/// </summary>
public sealed class Portfolio(decimal startingCapital, IBookMarkCheck? markCheck = null) : IPortfolio
{
    private readonly Dictionary<IInstrument, IPosition> _positions = new();
    private readonly Dictionary<IInstrument, decimal> _lastMarks = new();

    public decimal Cash { get; private set; } = startingCapital;
    public decimal RealizedPnl { get; private set; }
    public bool HasOpenPositions => _positions.Values.Any(p => p.IsOpen);
    public IReadOnlyDictionary<IInstrument, IPosition> Positions => _positions;

    /// <summary>The open positions, in the order they were first held.</summary>
    public IReadOnlyList<Position> OpenPositions => _positions.Values.Where(p => p.IsOpen).Cast<Position>().ToList();

    /// <summary>Books every leg of the fill at its price and the multiplier, and pays its commission.</summary>
    public void ApplyFill(Fill fill)
    {
        foreach (var leg in fill.Legs)
        {
            if (!_positions.TryGetValue(leg.Instrument, out var held))
                _positions[leg.Instrument] = held = new Position(leg.Instrument);
            var multiplier = leg.Instrument.Multiplier;
            RealizedPnl += ((Position)held).ApplyFill(leg.SignedQuantity, leg.Price) * multiplier;
            Cash -= leg.SignedQuantity * leg.Price * multiplier;
        }
        Cash -= fill.Commission;
        RealizedPnl -= fill.Commission;
    }

    public void AddCash(decimal amount) => Cash += amount;

    public decimal MarketValue(IMarketPrices prices) => Value(prices, out _, out _);

    public decimal Equity(IMarketPrices prices) => Equity(prices, out _, out _);

    /// <param name="unquoted">How many open positions had no usable mark; 0 when the marks were current.</param>
    public decimal Equity(IMarketPrices prices, out int unquoted) => Equity(prices, out unquoted, out _);

    /// <param name="unquoted">How many open positions were held at old marks; 0 when the marks were current.</param>
    /// <param name="impossible">Whether every position was quoted but the mark check refused the marks.</param>
    public decimal Equity(IMarketPrices prices, out int unquoted, out bool impossible) =>
        Cash + Value(prices, out unquoted, out impossible);

    private decimal Value(IMarketPrices prices, out int unquoted, out bool impossible)
    {
        var open = OpenPositions;
        var marks = new decimal[open.Count];
        unquoted = 0;
        impossible = false;
        for (var i = 0; i < open.Count; i++)
        {
            if (MarkPrice.From(prices.GetQuote(open[i].Instrument)) is { } mark) marks[i] = mark;
            else unquoted++;
        }
        if (unquoted == 0 && markCheck is not null && markCheck.ImpossibleMarks(open, marks) is > 0 and var refused)
        {
            unquoted = refused;
            impossible = true;
        }

        var value = 0m;
        for (var i = 0; i < open.Count; i++)
        {
            var position = open[i];
            if (unquoted > 0) marks[i] = _lastMarks.GetValueOrDefault(position.Instrument, position.AveragePrice);
            else _lastMarks[position.Instrument] = marks[i];
            value += marks[i] * position.Quantity * position.Instrument.Multiplier;
        }
        return value;
    }
}
