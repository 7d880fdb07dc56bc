namespace ElsaLor.Core.Portfolios;

using System.Collections.Generic;

/// <summary>
/// The account-book guard on stored marks: tells which marks of open positions could not have been booked.
/// </summary>
public interface IBookMarkCheck
{
    /// <summary>
    /// How many of the <paramref name="open"/> positions carry a mark in <paramref name="marks"/> the book could not have shown.
    /// </summary>
    int ImpossibleMarks(IReadOnlyList<Position> open, ReadOnlySpan<decimal> marks);
}
