namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Commission report for a fill, delivered on COMMISSION_REPORT.</summary>
public sealed record CommissionReportMessage(
    string ExecId,
    double CommissionAndFees,
    string Currency,
    double RealizedPnl);
