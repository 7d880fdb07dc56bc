namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>
/// A price cell of a market-data line. Size and SizeField carry the size tick sent in the same
/// frame; SizeField is -1 when the price has no companion size.
/// </summary>
public sealed record TickPriceMessage(int ReqId, int Field, double Price,
    bool CanAutoExecute, bool PastLimit, bool PreOpen, decimal Size, int SizeField);

/// <summary>A size cell of a market-data line.</summary>
public sealed record TickSizeMessage(int ReqId, int Field, decimal Size);

/// <summary>
/// An error or notice. Id is the request or order it concerns, or -1; Time is the gateway's
/// timestamp in epoch milliseconds.
/// </summary>
public sealed record ErrorMessage(int Id, long Time, int Code, string Message,
    string AdvancedOrderRejectJson);
