/*
 * Portfolio tests apply single-leg fills on contracts with a multiplier of 100, each carrying a
 * 1.00 commission, and check the resulting cash, average price, realized P&L and equity. The later
 * tests check when equity holds the book at its last marks. That happens when an open position has
 * no quote, has a blown-out quote, or has marks an IBookMarkCheck refuses; unquoted and impossible
 * report these cases.
 */
using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;
using ElsaLor.Core.Orders;
using ElsaLor.Core.Portfolios;

namespace ElsaLor.Tests.Core;

public class PortfolioTests
{
    private sealed record Contract(string Symbol) : IInstrument
    {
        public decimal Multiplier => 100m;
    }

    private sealed class Prices(Dictionary<IInstrument, Quote> quotes) : IMarketPrices
    {
        public Quote? GetQuote(IInstrument instrument) => quotes.GetValueOrDefault(instrument);
    }

    private sealed class RefuseAll : IBookMarkCheck
    {
        /// <summary>
        /// Reports every open position's mark as impossible, so no mark is ever accepted.
        /// </summary>
        public int ImpossibleMarks(IReadOnlyList<Position> open, ReadOnlySpan<decimal> marks) => open.Count;
    }

    private static readonly Contract A = new("A"), B = new("B");

    /// <summary>
    /// Net price is quantity × price, and each trade carries a 1.00 commission.
    /// </summary>
    private static Fill Trade(IInstrument instrument, int signedQuantity, decimal price) =>
        new(Guid.NewGuid(), DateTimeOffset.UnixEpoch, [new LegFill(instrument, signedQuantity, price)],
            signedQuantity * price, Commission: 1m);

    private static Quote At(decimal bid, decimal ask) => new(bid, ask, 1, 1, null);

    [Fact]
    public void A_position_opened_added_reduced_flipped_and_closed_books_cash_realized_pnl_and_equity()
    {
        var book = new Portfolio(10_000m);

        book.ApplyFill(Trade(A, 2, 1.00m));
        book.ApplyFill(Trade(A, 2, 2.00m));
        // Two at 1.00 and two at 2.00 average to (2 + 4) / 4 = 1.50.
        Assert.Equal(1.50m, book.Positions[A].AveragePrice);

        // Selling one of four realizes (3.00 − 1.50) × 100 = 150, less the three 1.00 commissions
        // so far, giving 147. The commissions are thus part of realized P&L.
        book.ApplyFill(Trade(A, -1, 3.00m));
        Assert.Equal((3, 1.50m, 147m), (book.Positions[A].Quantity, book.Positions[A].AveragePrice, book.RealizedPnl));

        // Selling five against a long of three closes the three at (2.50 − 1.50) × 300 = 300 and
        // opens a short of two at 2.50. Realized P&L becomes 147 + 300 − 1 = 446.
        book.ApplyFill(Trade(A, -5, 2.50m));
        Assert.Equal((-2, 2.50m), (book.Positions[A].Quantity, book.Positions[A].AveragePrice));
        // Cash is 10 000 − 201 − 401 + 299 + 1249 = 10 946.
        Assert.Equal((10_946m, 446m), (book.Cash, book.RealizedPnl));
        // The short two marked at the 2.00 mid cost 400, leaving 10 546.
        Assert.Equal(10_546m, book.Equity(new Prices(new() { [A] = At(1.90m, 2.10m) })));

        // Buying two back at 1.00 realizes (2.50 − 1.00) × 200 = 300, less 1 commission, bringing
        // it to 745; cash falls by 201 to 10 745.
        book.ApplyFill(Trade(A, 2, 1.00m));
        Assert.Equal((10_745m, 745m), (book.Cash, book.RealizedPnl));
        Assert.Equal(10_745m, book.Equity(new Prices(new())));
        Assert.False(book.HasOpenPositions);
        // A closed position stays in Positions with quantity 0.
        Assert.Equal(0, Assert.Single(book.Positions).Value.Quantity);
    }

    [Fact]
    public void The_whole_book_is_held_at_its_last_marks_when_one_open_position_loses_its_quote()
    {
        var book = new Portfolio(10_000m);
        book.ApplyFill(Trade(A, 1, 2.00m));
        book.ApplyFill(Trade(B, -1, 3.00m));

        // Cash is 10 000 − 201 + 299 = 10 098; marking A at 2.50 (+250) and B at 3.00 (−300) gives
        // 10 048.
        var marked = book.Equity(new Prices(new() { [A] = At(2.40m, 2.60m), [B] = At(2.90m, 3.10m) }), out var unquoted);
        Assert.Equal((10_048m, 0), (marked, unquoted));

        // A moved, B has no quote: A is not marked at 5 while B sits at an old mark.
        Assert.Equal(marked, book.Equity(new Prices(new() { [A] = At(4.90m, 5.10m) }), out unquoted));
        Assert.Equal(1, unquoted);

        // A blown-out quote is no mark either.
        Assert.Equal(marked, book.Equity(new Prices(new() { [A] = At(4.90m, 5.10m), [B] = At(0.10m, 9.00m) }), out unquoted));
        Assert.Equal(1, unquoted);
    }

    [Fact]
    public void Marks_the_mark_check_refuses_are_held_too_and_a_position_never_marked_stands_at_its_entry()
    {
        var book = new Portfolio(10_000m, new RefuseAll());
        book.ApplyFill(Trade(A, 1, 2.00m));

        var equity = book.Equity(new Prices(new() { [A] = At(4.90m, 5.10m) }), out var unquoted, out var impossible);

        // With no mark ever accepted, A stands at its 2.00 entry price, so equity is cash 9799 +
        // 200 = 9999.
        Assert.Equal((10_000m - 1m, 1, true), (equity, unquoted, impossible));
    }
}
