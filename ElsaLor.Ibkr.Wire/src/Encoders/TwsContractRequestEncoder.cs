using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Ibkr.Wire.Encoders;

/// <summary>
/// Requests that name a contract: contract details, option-chain parameters and market data.
/// </summary>
public static class TwsContractRequestEncoder
{
    public static byte[] ReqSecDefOptParams(int reqId, string underlyingSymbol,
        string futFopExchange, string underlyingSecType, int underlyingConId) =>
        TwsRequestEncoder.Frame(OutboundMessageId.RequestSecurityDefinitionOptionalParameters, w =>
        {
            w.WriteInt(reqId);
            w.WriteString(underlyingSymbol);
            w.WriteString(futFopExchange);
            w.WriteString(underlyingSecType);
            w.WriteInt(underlyingConId);
        });

    /// <summary>
    /// Every contract matching the fields given; fields left empty match anything.
    /// </summary>
    public static byte[] ReqContractDetails(int reqId, WireContract contract) =>
        TwsRequestEncoder.Frame(OutboundMessageId.RequestContractData, w =>
        {
            w.WriteInt(8); // version
            w.WriteInt(reqId);
            WriteContract(w, contract);
            w.WriteBool(contract.IncludeExpired);
            w.WriteString(contract.SecIdType);
            w.WriteString(contract.SecId);
            w.WriteString(""); // issuerId
        });

    /// <summary>
    /// A market-data line for <paramref name="reqId"/>: streaming unless <paramref name="snapshot"/>.
    /// A "BAG" contract carries its legs; no delta-neutral contract is sent.
    /// </summary>
    public static byte[] ReqMktData(int reqId, WireContract contract, string genericTickList,
        bool snapshot, bool regulatorySnapshot) =>
        TwsRequestEncoder.Frame(OutboundMessageId.RequestMarketData, w =>
        {
            w.WriteInt(11); // version
            w.WriteInt(reqId);
            WriteContract(w, contract);
            WriteComboLegs(w, contract);
            w.WriteBool(false); // deltaNeutralContract
            w.WriteString(genericTickList);
            w.WriteBool(snapshot);
            w.WriteBool(regulatorySnapshot);
            w.WriteString(""); // mktDataOptions
        });

    /// <summary>
    /// conId through trading class: the twelve contract fields every contract request starts with.
    /// </summary>
    internal static void WriteContract(TwsFieldWriter w, WireContract contract)
    {
        w.WriteInt(contract.ConId);
        w.WriteString(contract.Symbol);
        w.WriteString(contract.SecType);
        w.WriteString(contract.LastTradeDateOrContractMonth);
        w.WriteDoubleMax(contract.Strike);
        w.WriteString(contract.Right);
        w.WriteString(contract.Multiplier);
        w.WriteString(contract.Exchange);
        w.WriteString(contract.PrimaryExch);
        w.WriteString(contract.Currency);
        w.WriteString(contract.LocalSymbol);
        w.WriteString(contract.TradingClass);
    }

    /// <summary>
    /// A "BAG" contract's legs (conId, ratio, action, exchange), the leg count first so the reader
    /// knows how many groups follow; an empty list writes just 0. Any other security type writes
    /// nothing. The comparison is case-sensitive.
    /// </summary>
    internal static void WriteComboLegs(TwsFieldWriter w, WireContract contract)
    {
        if (contract.SecType != "BAG") return;
        w.WriteInt(contract.ComboLegs.Count);
        foreach (var leg in contract.ComboLegs)
        {
            w.WriteInt(leg.ConId);
            w.WriteInt(leg.Ratio);
            w.WriteString(leg.Action);
            w.WriteString(leg.Exchange);
        }
    }
}
