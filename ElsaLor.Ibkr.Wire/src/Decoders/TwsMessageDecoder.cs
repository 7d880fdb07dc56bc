/*
 * Turns one frame into a typed message record, or null. Decode reads the leading message id and
 * dispatches to the private decoder for that id. That decoder then reads the remaining fields in
 * wire order from the same reader, whose position is the only state they share. Some decoders read
 * and drop a version field; others use it to decide which optional fields follow. Contract and
 * order bodies are delegated to TwsContractDecoder and TwsOrderDecoder. Ids not listed return
 * null, so callers must treat null as a message with no decoder here.
 */
using System.Globalization;
using ElsaLor.Ibkr.Wire.Dtos;
namespace ElsaLor.Ibkr.Wire.Decoders;
public static class TwsMessageDecoder {
  /// <summary>
  /// The frame must begin with the message id field. For example, a first field of 9 routes to
  /// DecodeNextValidId.
  /// </summary>
  public static object? Decode(ReadOnlyMemory<byte> frame) {
    var reader = new TwsFieldReader(frame);
    var messageId = reader.ReadInt();
    return messageId switch {
      3 => DecodeOrderStatus(reader),
      5 => DecodeOpenOrder(reader),
      10 => DecodeContractData(reader),
      11 => DecodeExecutionData(reader),
      59 => DecodeCommissionReport(reader),
      61 => DecodePosition(reader),
      75 => DecodeSecDefOptParams(reader),
      1 => DecodeTickPrice(reader),
      2 => DecodeTickSize(reader),
      4 => DecodeError(reader),
      9 => DecodeNextValidId(reader),
      21 => DecodeTickOptionComputation(reader),
      52 => DecodeContractDataEnd(reader),
      55 => DecodeExecutionDataEnd(reader),
      53 => DecodeOpenOrderEnd(reader),
      58 => DecodeMarketDataType(reader),
      62 => DecodePositionEnd(reader),
      63 => DecodeAccountSummary(reader),
      64 => DecodeAccountSummaryEnd(reader),
      76 => DecodeSecDefOptParamsEnd(reader),
      93 => DecodeMarketRule(reader),
      94 => DecodePnl(reader),
      17 => DecodeHistoricalData(reader),
      108 => DecodeHistoricalDataEnd(reader),
      _ => null,
    };
  }

  /// <summary>
  /// The version gates the optional fields. With version 1, size stays 0 and the companion tick
  /// type stays -1. With version 2, size and the companion type from TwsTickType.SizeTickTypeFor
  /// are set, but all three flags stay false.
  /// </summary>
  private static TickPriceMessage DecodeTickPrice(TwsFieldReader reader) {
    var version = reader.ReadInt();
    var requestId = reader.ReadInt();
    var tickType = reader.ReadInt();
    var price = reader.ReadDouble();
    decimal size = 0;
    var companionSizeTickType = -1;
    if (version >= 2) {
      size = reader.ReadDecimal();
      companionSizeTickType = TwsTickType.SizeTickTypeFor(tickType);
    }
    // Version >= 3 carries the tick attribute OR'd into one int:
    // bit 0 = can-be-auto-executed, bit 1 = past-limit, bit 2 = pre-open.
    var isAutoExecutable = false;
    var pastLimit = false;
    var preOpen = false;
    if (version >= 3) {
      var tickAttrib = reader.ReadInt();
      // Example: an attribute of 5 sets isAutoExecutable and preOpen and leaves pastLimit false.
      isAutoExecutable = (tickAttrib & 0x1) != 0;
      pastLimit = (tickAttrib & 0x2) != 0;
      preOpen = (tickAttrib & 0x4) != 0;
    }
    return new TickPriceMessage(requestId, tickType, price, isAutoExecutable,
        pastLimit, preOpen, size, companionSizeTickType);
  }

  private static TickSizeMessage DecodeTickSize(TwsFieldReader reader) {
    // The version field is read and dropped so the request id is read from the right position.
    reader.ReadInt();
    var requestId = reader.ReadInt();
    var tickType = reader.ReadInt();
    var size = reader.ReadDecimal();
    return new TickSizeMessage(requestId, tickType, size);
  }

  /// <summary>
  /// There is no version field here: the id comes first, then the code. Regex.Unescape turns escape
  /// sequences in the text, such as \n, into the characters they stand for.
  /// </summary>
  private static ErrorMessage DecodeError(TwsFieldReader reader) {
    var id = reader.ReadInt();
    var errorCode = reader.ReadInt();
    var errorMsg = System.Text.RegularExpressions.Regex.Unescape(reader.ReadString());
    var advancedOrderRejectJson = "";
    var raw = reader.ReadString();
    // The reject JSON is unescaped only when present, so an empty field stays "".
    if (!string.IsNullOrEmpty(raw)) {
      advancedOrderRejectJson = System.Text.RegularExpressions.Regex.Unescape(raw);
    }
    // The time is the last field and is read as a long.
    var time = reader.ReadLong();
    return new ErrorMessage(id, time, errorCode, errorMsg, advancedOrderRejectJson);
  }

  private static NextValidIdMessage DecodeNextValidId(TwsFieldReader reader) {
    // Drops the version field; the next int is the id.
    reader.ReadInt();
    return new NextValidIdMessage(reader.ReadInt());
  }

  // Modelled greeks. Sentinel: -1/-2 -> double.MaxValue.
  private static TickOptionComputationMessage DecodeTickOptionComputation(TwsFieldReader reader) {
    // No version field; the request id comes first. Price-like fields use -1 as the sentinel and
    // the greeks use -2. Once replaced, double.MaxValue is the only "absent" marker in the record.
    var requestId = reader.ReadInt();
    var tickType = reader.ReadInt();
    // The attribute is passed on as the raw int without any sentinel check.
    var tickAttrib = reader.ReadInt();
    var impliedVol = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(impliedVol, -1d)) {
      impliedVol = double.MaxValue;
    }

    var delta = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(delta, -2d)) {
      delta = double.MaxValue;
    }

    var optPrice = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(optPrice, -1d)) {
      optPrice = double.MaxValue;
    }

    var pvDividend = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(pvDividend, -1d)) {
      pvDividend = double.MaxValue;
    }

    var gamma = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(gamma, -2d)) {
      gamma = double.MaxValue;
    }

    var vega = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(vega, -2d)) {
      vega = double.MaxValue;
    }

    var theta = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(theta, -2d)) {
      theta = double.MaxValue;
    }

    var undPrice = reader.ReadDouble();
    if (TwsProtocol.IsSentinel(undPrice, -1d)) {
      undPrice = double.MaxValue;
    }

    return new TickOptionComputationMessage(requestId, tickType, tickAttrib, impliedVol,
        delta, optPrice, pvDividend, gamma, vega, theta, undPrice);
  }

  private static ContractDataEndMessage DecodeContractDataEnd(TwsFieldReader reader) {
    // Drops the version field, then reads the request id.
    reader.ReadInt();
    return new ContractDataEndMessage(reader.ReadInt());
  }

  private static ExecutionDataEndMessage DecodeExecutionDataEnd(TwsFieldReader reader) {
    reader.ReadInt();
    return new ExecutionDataEndMessage(reader.ReadInt());
  }

  private static OpenOrderEndMessage DecodeOpenOrderEnd(TwsFieldReader reader) {
    // Only the version field is read; the message carries no data.
    reader.ReadInt();
    return new OpenOrderEndMessage();
  }

  /// <summary>
  /// The version field is dropped, then the request id and the market data type are read as ints.
  /// </summary>
  private static MarketDataTypeMessage DecodeMarketDataType(TwsFieldReader reader) {
    reader.ReadInt();
    var requestId = reader.ReadInt();
    var marketDataType = reader.ReadInt();
    return new MarketDataTypeMessage(requestId, marketDataType);
  }

  private static PositionEndMessage DecodePositionEnd(TwsFieldReader reader) {
    reader.ReadInt();
    return new PositionEndMessage();
  }

  /// <summary>
  /// All four text fields stay strings, so any parsing of the value is left to the caller.
  /// </summary>
  private static AccountSummaryMessage DecodeAccountSummary(TwsFieldReader reader) {
    reader.ReadInt();
    var requestId = reader.ReadInt();
    var account = reader.ReadString();
    var tag = reader.ReadString();
    var value = reader.ReadString();
    var currency = reader.ReadString();
    return new AccountSummaryMessage(requestId, account, tag, value, currency);
  }

  private static AccountSummaryEndMessage DecodeAccountSummaryEnd(TwsFieldReader reader) {
    reader.ReadInt();
    return new AccountSummaryEndMessage(reader.ReadInt());
  }

  private static SecDefOptParamsEndMessage DecodeSecDefOptParamsEnd(TwsFieldReader reader) {
    // This message has no version field; the request id is its only field.
    return new SecDefOptParamsEndMessage(reader.ReadInt());
  }

  private static MarketRuleMessage DecodeMarketRule(TwsFieldReader reader) {
    // The count is followed by that many pairs of doubles. C# evaluates constructor arguments left
    // to right, so the first double of each pair becomes the first argument.
    var marketRuleId = reader.ReadInt();
    var size = reader.ReadInt();
    var ticks = new List<PriceIncrementEntry>();
    for (var i = 0; i < size; i++) {
      ticks.Add(new PriceIncrementEntry(reader.ReadDouble(), reader.ReadDouble()));
    }

    return new MarketRuleMessage(marketRuleId, ticks);
  }

  private static HistoricalDataMessage DecodeHistoricalData(TwsFieldReader reader) {
    // No version field here. Each bar is a date string, four doubles, volume and WAP as text, and
    // a bar count.
    var requestId = reader.ReadInt();
    var size = reader.ReadInt();
    var bars = new List<WireBar>();
    for (var i = 0; i < size; i++) {
      var date = reader.ReadString();
      var open = reader.ReadDouble();
      var high = reader.ReadDouble();
      var low = reader.ReadDouble();
      var close = reader.ReadDouble();
      var volume = ReadBarDecimal(reader);
      var wap = ReadBarDecimal(reader);
      var barCount = reader.ReadInt();
      bars.Add(new WireBar(date, open, high, low, close, volume, wap, barCount));
    }

    return new HistoricalDataMessage(requestId, bars);
  }

  /// <summary>
  /// An empty or unparseable field becomes decimal.MaxValue, used as the absent marker. Parsing
  /// uses the invariant culture with NumberStyles.Float: "1.5E3" gives 1500, but "1,5" fails
  /// because thousands separators are not allowed, so it gives decimal.MaxValue.
  /// </summary>
  private static decimal ReadBarDecimal(TwsFieldReader reader) {
    var raw = reader.ReadString();
    if (raw.Length == 0) {
      return decimal.MaxValue;
    }

    return decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
        ? value
        : decimal.MaxValue;
  }

  private static HistoricalDataEndMessage DecodeHistoricalDataEnd(TwsFieldReader reader) {
    var requestId = reader.ReadInt();
    // Both the start and end dates are kept as raw strings.
    var startDateStr = reader.ReadString();
    var endDateStr = reader.ReadString();
    return new HistoricalDataEndMessage(requestId, startDateStr, endDateStr);
  }

  private static PnlMessage DecodePnl(TwsFieldReader reader) {
    // No version field; the request id and the three PnL doubles follow in this order.
    var requestId = reader.ReadInt();
    var dailyPnL = reader.ReadDouble();
    var unrealizedPnL = reader.ReadDouble();
    var realizedPnL = reader.ReadDouble();
    return new PnlMessage(requestId, dailyPnL, unrealizedPnL, realizedPnL);
  }

  private static OrderStatusMessage DecodeOrderStatus(TwsFieldReader reader) {
    // No version field here. The permanent id is the only field read as a long.
    var orderId = reader.ReadInt();
    var status = reader.ReadString();
    var filled = reader.ReadDecimal();
    var remaining = reader.ReadDecimal();
    var avgFillPrice = reader.ReadDouble();
    var permId = reader.ReadLong();
    var parentId = reader.ReadInt();
    var lastFillPrice = reader.ReadDouble();
    var clientId = reader.ReadInt();
    var whyHeld = reader.ReadString();
    var mktCapPrice = reader.ReadDouble();
    return new OrderStatusMessage(orderId, status, filled, remaining, avgFillPrice,
        permId, parentId, lastFillPrice, clientId, whyHeld, mktCapPrice);
  }

  private static OpenOrderMessage DecodeOpenOrder(TwsFieldReader reader) {
    // All parsing is delegated; the tuple's fields are passed on unchanged.
    var (orderId, contract, orderType, totalQuantity, orderState, account) =
        TwsOrderDecoder.ReadOpenOrder(reader);
    return new OpenOrderMessage(orderId, contract, orderType, totalQuantity, orderState, account);
  }

  private static ContractDataMessage DecodeContractData(TwsFieldReader reader) {
    // The request id is read here, before the helper, because the helper starts at the
    // contract-details fields.
    var requestId = reader.ReadInt();
    var (contract, minTick, validExchanges, marketRuleIds) =
        TwsContractDecoder.ReadContractDetailsPrefix(reader);
    // The argument order is minTick, marketRuleIds, then validExchanges, which differs from the
    // tuple's order.
    var contractDetails = new WireContractDetails(contract, minTick,
        marketRuleIds, validExchanges);
    return new ContractDataMessage(requestId, contractDetails);
  }

  private static ExecutionDataMessage DecodeExecutionData(TwsFieldReader reader) {
    var requestId = reader.ReadInt();
    var orderId = reader.ReadInt();
    // The initializer's ReadString runs after ReadContract returns, so the trading class is read
    // from the field right after the local symbol.
    var contract = TwsContractDecoder.ReadContract(reader) with {
      TradingClass = reader.ReadString(),
    };
    var execId = reader.ReadString();
    var time = reader.ReadString();
    var acctNumber = reader.ReadString();
    _ = reader.ReadString();
    var side = reader.ReadString();
    // Shares and the cumulative quantity are read as decimals, while the prices are doubles.
    var shares = reader.ReadDecimal();
    var price = reader.ReadDouble();
    _ = reader.ReadLong();
    var clientId = reader.ReadInt();
    _ = reader.ReadInt();
    var cumQty = reader.ReadDecimal();
    var avgPrice = reader.ReadDouble();
    var execution = new WireExecution(orderId, execId, side, shares, price, clientId,
        acctNumber, time, cumQty, avgPrice);
    return new ExecutionDataMessage(requestId, contract, execution);
  }

  private static CommissionReportMessage DecodeCommissionReport(TwsFieldReader reader) {
    // Drops the version field before the execution id.
    reader.ReadInt();
    var execId = reader.ReadString();
    var commission = reader.ReadDouble();
    var currency = reader.ReadString();
    var realizedPnl = reader.ReadDouble();
    return new CommissionReportMessage(execId, commission, currency, realizedPnl);
  }

  private static PositionMessage DecodePosition(TwsFieldReader reader) {
    // Version 2 or higher adds the trading class after the contract. Version 3 or higher adds the
    // average cost; otherwise it is 0. Example: version 2 reads the trading class and sets avgCost
    // to 0.
    var version = reader.ReadInt();
    var account = reader.ReadString();
    var contract = TwsContractDecoder.ReadContract(reader);
    if (version >= 2) {
      contract = contract with {TradingClass = reader.ReadString()};
    }

    var position = reader.ReadDecimal();
    var avgCost = version >= 3 ? reader.ReadDouble() : 0;
    return new PositionMessage(account, contract, position, avgCost);
  }

  private static SecDefOptParamsMessage DecodeSecDefOptParams(TwsFieldReader reader) {
    var requestId = reader.ReadInt();
    var exchange = reader.ReadString();
    var underlyingConId = reader.ReadInt();
    var tradingClass = reader.ReadString();
    var multiplier = reader.ReadString();
    // Each list is prefixed by its count: expirations are read as strings and strikes as doubles.
    var expirationCount = reader.ReadInt();
    var expirations = new List<string>();
    for (var i = 0; i < expirationCount; i++) {
      expirations.Add(reader.ReadString());
    }

    var strikeCount = reader.ReadInt();
    var strikes = new List<double>();
    for (var i = 0; i < strikeCount; i++) {
      strikes.Add(reader.ReadDouble());
    }

    return new SecDefOptParamsMessage(requestId, exchange, underlyingConId, tradingClass,
        multiplier, expirations, strikes);
  }
}
