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
        var r = new TwsFieldWriter();
        r.WriteInt(20);
        r.WriteInt(reqId);
        TwsContractRequestEncoder.WriteContract(r, contract);
        r.WriteBool(contract.IncludeExpired);
        r.WriteString(endDateTime);
        r.WriteString(barSize);
        r.WriteString(duration);
        r.WriteBool(useRth);
        r.WriteString(whatToShow);
        r.WriteInt(formatDate);
        // Combo legs are sent only for "BAG" contracts; for any other type no count is written, so
        // the keepUpToDate flag follows formatDate directly.
        TwsContractRequestEncoder.WriteComboLegs(r, contract);
        r.WriteBool(keepUpToDate);
        r.WriteString(""); // chartOptions
        return r.ToFrame();
    }

    public static byte[] CancelHistoricalData(int reqId)
    {
        var r = new TwsFieldWriter();
        r.WriteInt(25);
        // Unlike the request above, the cancel message carries an explicit version field before
        // the request ID.
        r.WriteInt(1); // version
        r.WriteInt(reqId);
        return r.ToFrame();
    }
}
