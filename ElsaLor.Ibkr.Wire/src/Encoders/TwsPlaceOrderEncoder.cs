/*
 * Encodes one place-order request: TwsRequestEncoder.Frame adds the message id and framing, while
 * the lambda writes each field in turn, so the order of the writes is the format itself. Adding,
 * removing or moving one write shifts every field after it. The contract comes first through the
 * shared contract writer, then the order's fields, with optional blocks that appear only for
 * certain security types, order types, exchanges or non-empty strings. Some fields are always
 * written as constants. The Max writers turn int.MaxValue or double.MaxValue into an empty field,
 * while the plain writers always put out the value.
 */
using ElsaLor.Ibkr.Wire.Dtos;

namespace ElsaLor.Ibkr.Wire.Encoders;

/// <summary>
/// PLACE_ORDER (message ID 3). Placing again under an order id still working modifies that order.
/// </summary>
public static class TwsPlaceOrderEncoder
{
    /// <summary>
    /// Every field of <see cref="WireOrder"/> in the gateway's positional order; the MaxValue
    /// markers go out as empty fields. A "BAG" contract adds its legs, the per-leg prices and the
    /// smart-combo routing parameters after the hidden flag.
    /// </summary>
    public static byte[] PlaceOrder(int orderId, WireContract contract, WireOrder order) =>
        TwsRequestEncoder.Frame(OutboundMessageId.PlaceOrder, w =>
        {
            w.WriteInt(orderId);
            // Contract fields use the writer shared with contract requests, so both messages
            // encode a contract the same way; the security id type and the id follow here.
            TwsContractRequestEncoder.WriteContract(w, contract);
            w.WriteString(contract.SecIdType);
            w.WriteString(contract.SecId);

            w.WriteString(order.Action);
            w.WriteDecimal(order.TotalQuantity);
            w.WriteString(order.OrderType);
            // A price left at double.MaxValue goes out as an empty field instead of a number.
            w.WriteDoubleMax(order.LmtPrice);
            w.WriteDoubleMax(order.AuxPrice);
            w.WriteString(order.Tif);
            w.WriteString(order.OcaGroup);
            w.WriteString(order.Account);
            w.WriteString(order.OpenClose);
            w.WriteInt(order.Origin);
            w.WriteString(order.OrderRef);
            w.WriteBool(order.Transmit);
            w.WriteInt(order.ParentId);
            w.WriteBool(order.BlockOrder);
            w.WriteBool(order.SweepToFill);
            w.WriteInt(order.DisplaySize);
            w.WriteInt(order.TriggerMethod);
            w.WriteBool(order.OutsideRth);
            w.WriteBool(order.Hidden);

            // This block is written only for BAG contracts, and its three lists each carry a count
            // prefix that must match the items after it. Example: two legs with no per-leg prices
            // and no routing list write 2, two leg records of eight fields each, 0, then 0.
            if (contract.SecType == "BAG")
            {
                w.WriteInt(contract.ComboLegs.Count);
                foreach (var leg in contract.ComboLegs)
                {
                    w.WriteInt(leg.ConId);
                    w.WriteInt(leg.Ratio);
                    w.WriteString(leg.Action);
                    w.WriteString(leg.Exchange);
                    w.WriteInt(leg.OpenClose);
                    w.WriteInt(leg.ShortSaleSlot);
                    w.WriteString(leg.DesignatedLocation);
                    w.WriteInt(leg.ExemptCode);
                }
                // Per-leg prices carry their own count, so it need not equal the leg count; any
                // price can be the MaxValue marker.
                w.WriteInt(order.OrderComboLegs.Count);
                foreach (var price in order.OrderComboLegs) w.WriteDoubleMax(price);
                // A null routing list goes out as a zero count.
                var smart = order.SmartComboRoutingParams ?? [];
                w.WriteInt(smart.Count);
                foreach (var (tag, value) in smart)
                {
                    w.WriteString(tag);
                    w.WriteString(value);
                }
            }

            w.WriteString(""); // sharesAllocation
            // Written with the plain writer, so this amount is always a number, never an empty
            // field.
            w.WriteDouble(order.DiscretionaryAmt);
            w.WriteString(order.GoodAfterTime);
            w.WriteString(order.GoodTillDate);
            w.WriteString(order.FaGroup);
            w.WriteString(order.FaMethod);
            w.WriteString(order.FaPercentage);
            w.WriteString(order.ModelCode);
            w.WriteInt(order.ShortSaleSlot);
            w.WriteString(order.DesignatedLocation);
            w.WriteInt(order.ExemptCode);
            w.WriteInt(order.OcaType);
            w.WriteString(order.Rule80A);
            w.WriteString(order.SettlingFirm);
            w.WriteBool(order.AllOrNone);
            // MinQty uses the int Max writer, so int.MaxValue marks it as unset.
            w.WriteIntMax(order.MinQty);
            w.WriteDoubleMax(order.PercentOffset);
            // These three never depend on the order: two false flags and an always-empty price
            // cap.
            w.WriteBool(false); // eTradeOnly
            w.WriteBool(false); // firmQuoteOnly
            w.WriteDoubleMax(double.MaxValue); // nbboPriceCap
            w.WriteInt(order.AuctionStrategy);
            w.WriteDoubleMax(order.StartingPrice);
            w.WriteDoubleMax(order.StockRefPrice);
            w.WriteDoubleMax(order.Delta);
            w.WriteDoubleMax(order.StockRangeLower);
            w.WriteDoubleMax(order.StockRangeUpper);
            w.WriteBool(order.OverridePercentageConstraints);
            w.WriteDoubleMax(order.Volatility);
            w.WriteIntMax(order.VolatilityType);
            w.WriteString(order.DeltaNeutralOrderType);
            w.WriteDoubleMax(order.DeltaNeutralAuxPrice);
            // The delta-neutral detail fields follow only when a delta-neutral order type is set;
            // the type and aux price before them always go out.
            if (!string.IsNullOrEmpty(order.DeltaNeutralOrderType))
            {
                w.WriteInt(order.DeltaNeutralConId);
                w.WriteString(order.DeltaNeutralSettlingFirm);
                w.WriteString(order.DeltaNeutralClearingAccount);
                w.WriteString(order.DeltaNeutralClearingIntent);
                w.WriteString(order.DeltaNeutralOpenClose);
                w.WriteBool(order.DeltaNeutralShortSale);
                w.WriteInt(order.DeltaNeutralShortSaleSlot);
                w.WriteString(order.DeltaNeutralDesignatedLocation);
            }
            w.WriteInt(order.ContinuousUpdate);
            w.WriteIntMax(order.ReferencePriceType);
            w.WriteDoubleMax(order.TrailStopPrice);
            w.WriteDoubleMax(order.TrailingPercent);
            w.WriteIntMax(order.ScaleInitLevelSize);
            w.WriteIntMax(order.ScaleSubsLevelSize);
            w.WriteDoubleMax(order.ScalePriceIncrement);
            // The scale detail fields follow only for a positive increment that is not the marker;
            // 0.05 sends them, while 0 or double.MaxValue leave them out.
            if (order.ScalePriceIncrement > 0 && order.ScalePriceIncrement != double.MaxValue)
            {
                w.WriteDoubleMax(order.ScalePriceAdjustValue);
                w.WriteIntMax(order.ScalePriceAdjustInterval);
                w.WriteDoubleMax(order.ScaleProfitOffset);
                w.WriteBool(order.ScaleAutoReset);
                w.WriteIntMax(order.ScaleInitPosition);
                w.WriteIntMax(order.ScaleInitFillQty);
                w.WriteBool(order.ScaleRandomPercent);
            }
            w.WriteString(order.ScaleTable);
            w.WriteString(order.ActiveStartTime);
            w.WriteString(order.ActiveStopTime);
            w.WriteString(order.HedgeType);
            // HedgeParam follows only when a hedge type is set.
            if (!string.IsNullOrEmpty(order.HedgeType)) w.WriteString(order.HedgeParam);
            w.WriteBool(order.OptOutSmartRouting);
            w.WriteString(order.ClearingAccount);
            w.WriteString(order.ClearingIntent);
            w.WriteBool(order.NotHeld);
            w.WriteBool(false); // deltaNeutralContract
            w.WriteString(order.AlgoStrategy);
            // Algo parameters are count-prefixed tag and value pairs, sent only with a named algo
            // strategy.
            if (!string.IsNullOrEmpty(order.AlgoStrategy))
            {
                w.WriteInt(order.AlgoParams.Count);
                foreach (var (tag, value) in order.AlgoParams)
                {
                    w.WriteString(tag);
                    w.WriteString(value);
                }
            }
            w.WriteString(order.AlgoId);
            w.WriteBool(order.WhatIf);
            // Misc options are flattened into one string of key=value pairs, each ended by a
            // semicolon, so a=1 and b=2 give a=1;b=2; and no options give an empty field.
            w.WriteString(string.Concat(order.OrderMiscOptions.Select(o => $"{o.Key}={o.Value};")));
            w.WriteBool(order.Solicited);
            w.WriteBool(order.RandomizeSize);
            w.WriteBool(order.RandomizePrice);
            // The benchmark-peg fields follow only for the exact order type PEG BENCH; its two
            // amounts use the plain writer.
            if (order.OrderType == "PEG BENCH")
            {
                w.WriteInt(order.ReferenceContractId);
                w.WriteBool(order.IsPeggedChangeAmountDecrease);
                w.WriteDouble(order.PeggedChangeAmount);
                w.WriteDouble(order.ReferenceChangeAmount);
                w.WriteString(order.ReferenceExchange);
            }
            // The condition count is always zero, so no condition records follow.
            w.WriteInt(0); // conditions
            w.WriteString(order.AdjustedOrderType);
            w.WriteDoubleMax(order.TriggerPrice);
            w.WriteDoubleMax(order.LmtPriceOffset);
            w.WriteDoubleMax(order.AdjustedStopPrice);
            w.WriteDoubleMax(order.AdjustedStopLimitPrice);
            w.WriteDoubleMax(order.AdjustedTrailingAmount);
            w.WriteInt(order.AdjustableTrailingUnit);
            w.WriteString(order.ExtOperator);
            w.WriteString(order.Tier.Name);
            w.WriteString(order.Tier.Value);
            w.WriteDoubleMax(order.CashQty);
            w.WriteString(order.Mifid2DecisionMaker);
            w.WriteString(order.Mifid2DecisionAlgo);
            w.WriteString(order.Mifid2ExecutionTrader);
            w.WriteString(order.Mifid2ExecutionAlgo);
            w.WriteBool(order.DontUseAutoPriceForHedge);
            w.WriteBool(order.IsOmsContainer);
            w.WriteBool(order.DiscretionaryUpToLimitPrice);
            // The nullable flag goes out as 1, 0, or an empty field when it is null.
            w.WriteString(order.UsePriceMgmtAlgo is { } algo ? (algo ? "1" : "0") : "");
            w.WriteIntMax(order.Duration);
            w.WriteIntMax(order.PostToAts);
            w.WriteBool(order.AutoCancelParent);
            w.WriteString(order.AdvancedErrorOverride);
            w.WriteString(order.ManualOrderTime);
            // MinTradeQty is written only for the single exchange checked here.
            if (contract.Exchange == "IBKRATS") w.WriteIntMax(order.MinTradeQty);
            if (order.OrderType == "PEG BEST")
            {
                w.WriteIntMax(order.MinCompeteSize);
                w.WriteDoubleMax(order.CompeteAgainstBestOffset);
            }
            // Mid offsets go out for PEG MID, and for PEG BEST only when the compete offset is
            // positive infinity; a double.MaxValue offset does not count.
            if (order.OrderType == "PEG MID" ||
                (order.OrderType == "PEG BEST" && double.IsPositiveInfinity(order.CompeteAgainstBestOffset)))
            {
                w.WriteDoubleMax(order.MidOffsetAtWhole);
                w.WriteDoubleMax(order.MidOffsetAtHalf);
            }
            w.WriteString(order.CustomerAccount);
            w.WriteBool(order.ProfessionalCustomer);
            w.WriteBool(order.IncludeOvernight);
            w.WriteIntMax(order.ManualOrderIndicator);
            // This is the last field; the frame ends after it.
            w.WriteBool(order.ImbalanceOnly);
        });
}
