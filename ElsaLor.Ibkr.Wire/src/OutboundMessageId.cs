/*
 * Constants are grouped by feature rather than sorted by value; for example, 16 is listed after
 * 25, and the order has no effect on their use.
 */
namespace ElsaLor.Ibkr.Wire;
// TWS client->server message ids.
public static class OutboundMessageId {
  public const int RequestMarketData = 1;
  public const int CancelMarketData = 2;
  public const int PlaceOrder = 3;
  public const int CancelOrder = 4;
  public const int RequestExecutions = 7;
  public const int RequestContractData = 9;
  public const int RequestHistoricalData = 20;
  public const int CancelHistoricalData = 25;
  public const int RequestAllOpenOrders = 16;
  public const int RequestGlobalCancel = 58;
  public const int RequestMarketDataType = 59;
  public const int RequestPositions = 61;
  public const int RequestAccountSummary = 62;
  public const int CancelAccountSummary = 63;
  public const int CancelPositions = 64;
  public const int StartApi = 71;
  public const int RequestSecurityDefinitionOptionalParameters = 78;
  public const int RequestMarketRule = 91;
  public const int RequestPnL = 92;
  public const int CancelPnL = 93;
}
