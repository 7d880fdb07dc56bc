/*
 * Immutable records carrying broker callback data (order status, executions, commissions and open
 * orders), with OpenOrderInfo adding a working-state check and a one-line summary.
 */
using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Live.InteractiveBrokers.Client;

public sealed record OrderStatusMsg(int OrderId, string Status, decimal Filled, decimal Remaining, double AvgFillPrice);
public sealed record ExecDetailMsg(int OrderId, string ExecId, int ConId, string Side, decimal Shares, double Price, string Time,
    WireContract? Contract = null);
public sealed record CommissionMsg(string ExecId, double CommissionAndFees);
public sealed record OpenOrderMsg(int OrderId, string Status);

/// <summary>One entry per OpenOrder message — reqOpenOrders / reqAllOpenOrders
/// during reconciliation. Status is the same token space OrderStatus uses.</summary>
public sealed record OpenOrderInfo(int OrderId, string Status, string SecType, string Symbol, string TradingClass,
    string Account, string OrderType, decimal TotalQuantity)
{
    /// <summary>
    /// Exact, case-sensitive match on four tokens; any other status, including unknown or null
    /// ones, counts as not working.
    /// </summary>
    public bool IsWorking => Status is "PendingSubmit" or "PreSubmitted" or "Submitted" or "PendingCancel";
    /// <summary>
    /// For example, "#7 LMT STK ABC x100 (Submitted)".
    /// </summary>
    public string Describe() => $"#{OrderId} {OrderType} {SecType} {Symbol} x{TotalQuantity} ({Status})";
}
