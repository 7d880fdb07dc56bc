namespace ElsaLor.Ibkr.Wire.Encoders;

/// <summary>
/// The short requests: session start, subscriptions and their cancels, account queries. Where a
/// message carries a version field it follows the message id.
/// </summary>
public static class TwsRequestEncoder
{
    public static byte[] StartApi(int clientId, string optionalCapabilities) =>
        Frame(OutboundMessageId.StartApi, w =>
        {
            w.WriteInt(2); // version
            w.WriteInt(clientId);
            w.WriteString(optionalCapabilities);
        });

    /// <summary>1 live, 2 frozen, 3 delayed, 4 delayed-frozen.</summary>
    public static byte[] ReqMarketDataType(int marketDataType) =>
        Frame(OutboundMessageId.RequestMarketDataType, w =>
        {
            w.WriteInt(1); // version
            w.WriteInt(marketDataType);
        });

    /// <summary>No version field: the rule id follows the message id.</summary>
    public static byte[] ReqMarketRule(int marketRuleId) =>
        Frame(OutboundMessageId.RequestMarketRule, w => w.WriteInt(marketRuleId));

    public static byte[] CancelMktData(int reqId) =>
        Frame(OutboundMessageId.CancelMarketData, w =>
        {
            w.WriteInt(2); // version
            w.WriteInt(reqId);
        });

    /// <summary>
    /// From the CME tagging server versions on, the version field is gone and the cancel carries
    /// a manual cancel time, the external operator and a manual-order indicator; all are left
    /// unset.
    /// </summary>
    public static byte[] CancelOrder(int orderId) =>
        Frame(OutboundMessageId.CancelOrder, w =>
        {
            w.WriteInt(orderId);
            w.WriteString(""); // manualOrderCancelTime
            w.WriteString(""); // extOperator
            w.WriteIntMax(int.MaxValue); // manualOrderIndicator
        });

    public static byte[] ReqGlobalCancel() =>
        Frame(OutboundMessageId.RequestGlobalCancel, w =>
        {
            w.WriteString(""); // extOperator
            w.WriteIntMax(int.MaxValue); // manualOrderIndicator
        });

    public static byte[] ReqPositions() =>
        Frame(OutboundMessageId.RequestPositions, w => w.WriteInt(1));

    public static byte[] CancelPositions() =>
        Frame(OutboundMessageId.CancelPositions, w => w.WriteInt(1));

    public static byte[] ReqAllOpenOrders() =>
        Frame(OutboundMessageId.RequestAllOpenOrders, w => w.WriteInt(1));

    /// <summary>
    /// Every execution of the account over the last <paramref name="lastNDays"/> days; the filter
    /// fields (client id, account, time, symbol, security type, exchange, side) are left open.
    /// </summary>
    public static byte[] ReqExecutions(int reqId, int lastNDays) =>
        Frame(OutboundMessageId.RequestExecutions, w =>
        {
            w.WriteInt(3); // version
            w.WriteInt(reqId);
            w.WriteInt(0); // clientId
            for (var i = 0; i < 6; i++) w.WriteString("");
            w.WriteInt(lastNDays);
            w.WriteInt(0); // specific dates
        });

    public static byte[] ReqAccountSummary(int reqId, string group, string tags) =>
        Frame(OutboundMessageId.RequestAccountSummary, w =>
        {
            w.WriteInt(1); // version
            w.WriteInt(reqId);
            w.WriteString(group);
            w.WriteString(tags);
        });

    public static byte[] CancelAccountSummary(int reqId) =>
        Frame(OutboundMessageId.CancelAccountSummary, w =>
        {
            w.WriteInt(1); // version
            w.WriteInt(reqId);
        });

    public static byte[] ReqPnL(int reqId, string account, string modelCode) =>
        Frame(OutboundMessageId.RequestPnL, w =>
        {
            w.WriteInt(reqId);
            w.WriteString(account);
            w.WriteString(modelCode);
        });

    public static byte[] CancelPnL(int reqId) =>
        Frame(OutboundMessageId.CancelPnL, w => w.WriteInt(reqId));

    internal static byte[] Frame(int messageId, Action<TwsFieldWriter> body)
    {
        var w = new TwsFieldWriter();
        w.WriteInt(messageId);
        body(w);
        return w.ToFrame();
    }
}
