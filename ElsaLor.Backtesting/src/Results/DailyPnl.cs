namespace ElsaLor.Backtesting.Results;

/// <summary>Equity change accrued due to one session's activity.</summary>
public sealed record DailyPnl(DateOnly Date, decimal Pnl);
