namespace ElsaLor.Backtesting.Results;

/// <summary>
/// One observation of margin requirement on a given date.
/// </summary>
/// <param name="Date">The observation date.</param>
/// <param name="Requirement">The margin requirement on that date; <c>0m</c> when nothing is held.</param>
public sealed record MarginPoint(DateOnly Date, decimal Requirement);
