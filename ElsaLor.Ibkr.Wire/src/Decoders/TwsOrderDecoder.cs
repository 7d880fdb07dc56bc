/*
 * Walks an open-order message by position, reading every field so the shared reader stays aligned,
 * even though only a few values are kept. Several blocks are conditional. The delta-neutral fields
 * follow only when their order type is non-empty, and the scale block only for a real positive
 * increment. The hedge parameter follows only when a hedge type is given, the consent triple only
 * when its flag is true, and the bench pairs only when their marker is non-empty. Count-prefixed
 * lists (legs, leg prices, tag-value pairs) read exactly that many entries. A wrong reader method
 * or a removed read shifts every later field.
 */
using ElsaLor.Ibkr.Wire.Dtos;
namespace ElsaLor.Ibkr.Wire.Decoders;
public static class TwsOrderDecoder {
  /// <summary>
  /// Reads the open-order body by position. Only the order id, the contract with its trading class,
  /// quantity, order type, account and the final state string are kept.
  /// </summary>
  public static (int OrderId, WireContract Contract, string OrderType,
      decimal TotalQuantity, WireOrderState OrderState, string Account)
      ReadOpenOrder(TwsFieldReader r) {
    var orderId = r.ReadInt();
    var contract = TwsContractDecoder.ReadContract(r);
    // The trading class is the field right after the ten ReadContract fields.
    contract = contract with { TradingClass = r.ReadString() };
    _ = r.ReadString();
    // On the wire the quantity comes before the order type, although the returned tuple lists the
    // order type first.
    var totalQuantity = r.ReadDecimal();
    var orderType = r.ReadString();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadString();
    _ = r.ReadString();
    var account = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadInt();
    _ = r.ReadString();
    _ = r.ReadInt();
    _ = r.ReadLong();
    _ = r.ReadBool();
    _ = r.ReadInt();
    _ = r.ReadDouble();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadDoubleMax();
    _ = r.ReadString();
    _ = r.ReadInt();
    _ = r.ReadString();
    _ = r.ReadInt();
    _ = r.ReadInt();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadIntMax();
    _ = r.ReadBool();
    _ = r.ReadBool();
    _ = r.ReadBool();
    _ = r.ReadIntMax();
    _ = r.ReadInt();
    _ = r.ReadBool();
    _ = r.ReadBool();
    _ = r.ReadDoubleMax();
    _ = r.ReadInt();
    _ = r.ReadInt();
    _ = r.ReadDoubleMax();
    _ = r.ReadInt();
    var deltaNeutralOrderType = r.ReadString();
    // This double always follows the delta-neutral order type, before the check on that type.
    _ = r.ReadDoubleMax();
    if (!string.IsNullOrEmpty(deltaNeutralOrderType)) {
      _ = r.ReadInt();
      _ = r.ReadString();
      _ = r.ReadString();
      _ = r.ReadString();
      _ = r.ReadString();
      _ = r.ReadBool();
      _ = r.ReadInt();
      _ = r.ReadString();
    }

    _ = r.ReadInt();
    _ = r.ReadInt();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadDoubleMax();
    _ = r.ReadIntMax();
    _ = r.ReadString();
    // Each leg takes eight fields: five ints and three strings in the order below.
    var legCount = r.ReadInt();
    for (var i = 0; i < legCount; i++) {
      _ = r.ReadInt();
      _ = r.ReadInt();
      _ = r.ReadString();
      _ = r.ReadString();
      _ = r.ReadInt();
      _ = r.ReadInt();
      _ = r.ReadString();
      _ = r.ReadInt();
    }

    var legPriceCount = r.ReadInt();
    for (var i = 0; i < legPriceCount; i++) {
      _ = r.ReadDoubleMax();
    }

    var tagValueCount = r.ReadInt();
    for (var i = 0; i < tagValueCount; i++) {
      _ = r.ReadString();
      _ = r.ReadString();
    }

    _ = r.ReadIntMax();
    _ = r.ReadIntMax();
    var scalePriceIncrement = r.ReadDoubleMax();
    // The rest of the scale block follows only for a positive price increment that is not the
    // double.MaxValue sentinel.
    if (scalePriceIncrement > 0 &&
        !TwsProtocol.IsSentinel(scalePriceIncrement, double.MaxValue)) {
      // Example: an increment of 0 skips these seven fields, while 0.05 reads them.
      _ = r.ReadDoubleMax();
      _ = r.ReadIntMax();
      _ = r.ReadDoubleMax();
      _ = r.ReadBool();
      _ = r.ReadIntMax();
      _ = r.ReadIntMax();
      _ = r.ReadBool();
    }

    var hedgeType = r.ReadString();
    // A non-empty hedge type adds one parameter string.
    if (!string.IsNullOrEmpty(hedgeType)) {
      _ = r.ReadString();
    }

    _ = r.ReadBool();
    _ = r.ReadString();
    _ = r.ReadString();
    _ = r.ReadBool();
    var autoPsbConsentPresent = r.ReadBool();
    // When the flag is true, an int and two doubles follow.
    if (autoPsbConsentPresent) {
      _ = r.ReadInt();
      _ = r.ReadDouble();
      _ = r.ReadDouble();
    }

    var pegBenchPricesPresent = r.ReadString();
    // A non-empty marker means a count follows, then that many pairs of strings.
    if (!string.IsNullOrEmpty(pegBenchPricesPresent)) {
      var pegBenchPriceCount = r.ReadInt();
      for (var x = 0; x < pegBenchPriceCount; x++) {
        _ = r.ReadString();
        _ = r.ReadString();
      }
    }

    _ = r.ReadBool();
    _ = r.ReadBool();
    // The order state keeps only the last string read; the two bools before it are dropped.
    var orderState = new WireOrderState(r.ReadString());
    return (orderId, contract, orderType, totalQuantity, orderState, account);
  }
}
