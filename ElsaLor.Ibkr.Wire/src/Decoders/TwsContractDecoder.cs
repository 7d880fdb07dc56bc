/*
 * Decodes contract fields from a TwsFieldReader by position, so every read must match the wire
 * order. ReadContract reads ten consecutive fields into a WireContract. ReadContractDetailsPrefix
 * walks the longer contract-details layout, discarding most fields, and returns the contract with
 * the min tick, valid exchanges and market rule ids. Callers in TwsMessageDecoder read their own
 * leading fields first and then call these helpers on the same reader. Removing any discarding
 * read would shift every later field.
 */
using System.Text.RegularExpressions;
using ElsaLor.Ibkr.Wire.Dtos;
namespace ElsaLor.Ibkr.Wire.Decoders;
public static class TwsContractDecoder {
  /// <summary>
  /// Used only by SplitLastTradeDate, and only when the value contains a dash.
  /// </summary>
  private static readonly Regex Dash = new(@"-", RegexOptions.NonBacktracking);
  private static readonly Regex Whitespace = new(@"\s+", RegexOptions.NonBacktracking);
  /// <summary>
  /// Reads conId, symbol, security type, last trade date, strike, right, multiplier, exchange,
  /// currency and local symbol in that order. The trading class is not read here, so callers that
  /// need it read the next field and add it with a with-expression.
  /// </summary>
  public static WireContract ReadContract(TwsFieldReader r) {
    var conId = r.ReadInt();
    var symbol = r.ReadString();
    var secType = r.ReadString();
    var lastTradeDateOrContractMonth = r.ReadString();
    var strike = r.ReadDouble();
    var right = r.ReadString();
    var multiplier = r.ReadString();
    var exchange = r.ReadString();
    var currency = r.ReadString();
    var localSymbol = r.ReadString();
    return new WireContract {
      ConId = conId,
      Symbol = symbol,
      SecType = secType,
      LastTradeDateOrContractMonth = lastTradeDateOrContractMonth,
      Strike = strike,
      Right = right,
      Multiplier = multiplier,
      Exchange = exchange,
      Currency = currency,
      LocalSymbol = localSymbol,
    };
  }
  public static (WireContract Contract, double MinTick, string ValidExchanges, string MarketRuleIds)
      ReadContractDetailsPrefix(TwsFieldReader r) {
    _ = r.ReadString();
    _ = r.ReadString();
    // Only the first token of the raw value is kept; see SplitLastTradeDate.
    var lastTradeDateOrContractMonth = SplitLastTradeDate(r.ReadString());
    _ = r.ReadString();
    var strike = r.ReadDouble();
    var right = r.ReadString();
    var exchange = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    var tradingClass = r.ReadString();
    // In this layout the conId comes after the trading class, unlike ReadContract, where it is the
    // first field.
    var conId = r.ReadInt();
    var minTick = r.ReadDouble();
    _ = r.ReadString();
    _ = r.ReadString();
    var validExchanges = r.ReadString();
    _ = r.ReadInt();
    _ = r.ReadInt();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadDouble();
    // Each entry is a pair of strings; a count of zero or less reads no pairs.
    var secIdListCount = r.ReadInt();
    for (var i = 0; i < secIdListCount; i++) {
      _ = r.ReadString();
      _ = r.ReadString();
    }

    _ = r.ReadInt();
    _ = r.ReadString();
    _ = r.ReadString();
    // The market rule ids are returned as one raw string and are not split here.
    var marketRuleIds = r.ReadString();
    // Symbol, security type, currency and the other fields this method discards stay null on the
    // returned contract.
    var contract = new WireContract {
      ConId = conId,
      LastTradeDateOrContractMonth = lastTradeDateOrContractMonth,
      Strike = strike,
      Right = right,
      Exchange = exchange,
      TradingClass = tradingClass,
    };
    return (contract, minTick, validExchanges, marketRuleIds);
  }

  /// <summary>
  /// Splits on dashes if the value contains any, otherwise on runs of whitespace, and returns the
  /// first part: "A-B" gives "A" and "X Y" gives "X". A value that starts with whitespace gives an
  /// empty first part.
  /// </summary>
  private static string SplitLastTradeDate(string lastTradeDateOrContractMonth) {
    var parts = lastTradeDateOrContractMonth.Contains('-')
        ? Dash.Split(lastTradeDateOrContractMonth)
        : Whitespace.Split(lastTradeDateOrContractMonth);
    return parts.Length == 0 ? lastTradeDateOrContractMonth : parts[0];
  }
}
