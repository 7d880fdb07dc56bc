namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Option greeks for a streaming option contract.</summary>
public sealed record TickOptionComputationMessage(
    int ReqId,
    int Field,
    int TickAttrib,
    double ImpliedVol,
    double Delta,
    double OptPrice,
    double PvDividend,
    double Gamma,
    double Vega,
    double Theta,
    double UndPrice);
