/*
 * Immutable records hold IBKR order status, contract details and execution data; the message
 * records wrap a payload record with a request id, and both contract details and execution
 * messages reuse WireContract.
 */
namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>Order lifecycle (IBKR <c>orderStatus</c>). Status e.g. "Submitted","Filled".</summary>
public sealed record OrderStatusMessage(int OrderId, string Status,
    decimal Filled, decimal Remaining, double AvgFillPrice,
    long PermId, int ParentId, double LastFillPrice, int ClientId,
    string WhyHeld, double MktCapPrice);

/// <summary>Full contract details (reqContractDetails).</summary>
public sealed record WireContractDetails(WireContract Contract, double MinTick,
    string MarketRuleIds, string ValidExchanges);

/// <summary>
/// ReqId ties each details reply to the reqContractDetails request that asked for it.
/// </summary>
public sealed record ContractDataMessage(int ReqId, WireContractDetails Details);

/// <summary>
/// Quantities are decimal and prices double, matching OrderStatusMessage.
/// </summary>
public sealed record WireExecution(int OrderId, string ExecId, string Side,
    decimal Shares, double Price, int ClientId, string Account, string Time,
    decimal CumQty, double AvgPrice);

/// <summary>
/// Pairs one execution with its contract under the request id.
/// </summary>
public sealed record ExecutionDataMessage(int ReqId, WireContract Contract,
    WireExecution Execution);

/// <summary>Minimal status snapshot (openOrder order-state subset).</summary>
public sealed record WireOrderState(string Status);
