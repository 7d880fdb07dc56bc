namespace ElsaLor.Cli.Reporting;

/// <summary>An equity-curve row.</summary>
internal sealed record EquityRowDto(string Time, decimal Equity);

/// <summary>A daily-PnL row.</summary>
internal sealed record DailyRowDto(string Date, decimal Pnl);

/// <summary>A trade row.</summary>
internal sealed record TradeRowDto(string Instrument, string OpenTime, string CloseTime,
    int Quantity, decimal GrossPnl, decimal Commission, decimal RealizedPnl);

/// <summary>A fill row.</summary>
internal sealed record FillRowDto(string OrderId, string Time, decimal NetPrice,
    decimal Commission, string Legs);

/// <summary>A position row (instruments joined, leg count).</summary>
internal sealed record PositionRowDto(string Instruments, int Legs, string OpenTime,
    string CloseTime, decimal GrossPnl, decimal Commission, decimal RealizedPnl);
