using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Ibkr.Wire.Encoders;

/// <summary>
/// REQ_HISTORICAL_DATA (message ID 20) and CANCEL_HISTORICAL_DATA (message ID 25).
/// </summary>
public static class TwsHistoricalDataEncoder
{
    /// <summary>
    /// Fields are written positionally with no names or lengths, so the gateway reads them by
    /// position alone; reordering, adding or dropping any write shifts every later field.
    /// </summary>
    public static byte[] ReqHistoricalData(
        int reqId,
        WireContract contract,
        string endDateTime,
        string barSize,
        string duration,
        bool useRth,
        string whatToShow,
        int formatDate,
        bool keepUpToDate)
    {
        var w = new TwsFieldWriter();
        w.WriteInt(OutboundMessageId.RequestHistoricalData);
        w.WriteInt(reqId);
        TwsContractRequestEncoder.WriteContract(w, contract);
        w.WriteBool(contract.IncludeExpired);
        w.WriteString(endDateTime);
        w.WriteString(barSize);
        w.WriteString(duration);
        w.WriteBool(useRth);
        w.WriteString(whatToShow);
        w.WriteInt(formatDate);
        // Combo legs are sent only for "BAG" contracts; for any other type no count is written, so
        // the keepUpToDate flag follows formatDate directly.
        TwsContractRequestEncoder.WriteComboLegs(w, contract);
        w.WriteBool(keepUpToDate);
        w.WriteString(""); // chartOptions
        return w.ToFrame();
    }

    public static byte[] CancelHistoricalData(int reqId)
    {
        var w = new TwsFieldWriter();
        w.WriteInt(OutboundMessageId.CancelHistoricalData);
        // Unlike the request above, the cancel message carries an explicit version field before
        // the request ID.
        w.WriteInt(1); // version
        w.WriteInt(reqId);
        return w.ToFrame();
    }
}
