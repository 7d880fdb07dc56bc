using System.Collections.Generic;

namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>
/// A trading order placed against a contract.
/// </summary>
public sealed record WireOrder
{
    public bool Solicited { get; init; } = false;

    /* main order fields */
    public string Action { get; init; }
    /// <summary>
    /// Quantity defaults to 0 rather than a MaxValue marker, so 0 here cannot be told apart from an
    /// explicit zero.
    /// </summary>
    public decimal TotalQuantity { get; init; } = 0;
    /// <summary>
    /// A string with no initializer starts as null, unlike the fields that default to "". Readers
    /// and encoders must handle both null and empty.
    /// </summary>
    public string OrderType { get; init; }
    /// <summary>
    /// double.MaxValue marks a price as unset, and every double field defaulting to it follows the
    /// same rule. Test for it by exact equality before doing any arithmetic, because
    /// double.MaxValue + 1 still equals double.MaxValue, while double.MaxValue * 2 becomes
    /// Infinity.
    /// </summary>
    public double LmtPrice { get; init; } = double.MaxValue;
    public double AuxPrice { get; init; } = double.MaxValue;

    /* extended order fields */
    public string Tif { get; init; }                            // "Time in Force" - DAY, GTC, etc.
    public string OcaGroup { get; init; }                       // one cancels all group name
    public int OcaType { get; init; } = 0;
    public string OrderRef { get; init; }                       // order reference
    public bool Transmit { get; init; } = true;                 // if false, order will be created but not transmited
    /// <summary>
    /// 0 means the order has no parent.
    /// </summary>
    public int ParentId { get; init; } = 0;                     // Id of the parent order, used for bracket and auto trailing stop orders
    public bool BlockOrder { get; init; } = false;
    public bool SweepToFill { get; init; } = false;
    public int DisplaySize { get; init; } = 0;
    public int TriggerMethod { get; init; } = 0;                // 0=Default, 1=Double_Bid_Ask, 2=Last, 3=Double_Last, 4=Bid_Ask, 7=Last_or_Bid_Ask, 8=Mid-point
    public bool OutsideRth { get; init; } = false;
    public bool Hidden { get; init; } = false;
    public string GoodAfterTime { get; init; }                   // Format: 20060505 08:00:00 {time zone}
    public string GoodTillDate { get; init; }                    // Format: 20060505 08:00:00 {time zone}
    public bool OverridePercentageConstraints { get; init; } = false;
    public string Rule80A { get; init; }                         // Individual = 'I', Agency = 'A', AgentOtherMember = 'W', IndividualPTIA = 'J', AgencyPTIA = 'U', AgentOtherMemberPTIA = 'M', IndividualPT = 'K', AgencyPT = 'Y', AgentOtherMemberPT = 'N'
    public bool AllOrNone { get; init; } = false;
    /// <summary>
    /// int.MaxValue is the unset marker for int fields. Unchecked arithmetic on it wraps:
    /// int.MaxValue + 1 gives int.MinValue, so compare against the marker before doing any maths.
    /// </summary>
    public int MinQty { get; init; } = int.MaxValue;
    public double PercentOffset { get; init; } = double.MaxValue; // REL orders only
    public double TrailStopPrice { get; init; } = double.MaxValue;
    public double TrailingPercent { get; init; } = double.MaxValue;

    /* financial advisors only */
    public string FaGroup { get; init; }
    public string FaMethod { get; init; }
    public string FaPercentage { get; init; }

    /* institutional (ie non-cleared) only */
    public string OpenClose { get; init; } = "";                 // O=Open, C=Close
    public int Origin { get; init; } = 0;                        // 0=Customer, 1=Firm
    public int ShortSaleSlot { get; init; } = 0;                 // 1 if you hold the shares, 2 if they will be delivered from elsewhere. Only for Action=SSHORT
    public string DesignatedLocation { get; init; } = "";
    /// <summary>
    /// This field uses -1 as its unset value, unlike the 0 and MaxValue defaults used elsewhere.
    /// </summary>
    public int ExemptCode { get; init; } = -1;

    /* SMART routing only */
    public double DiscretionaryAmt { get; init; } = 0;
    public bool OptOutSmartRouting { get; init; } = false;

    /* BOX exchange orders only */
    public int AuctionStrategy { get; init; } = 0;              // AUCTION_UNSET=0, AUCTION_MATCH=1, AUCTION_IMPROVEMENT=2, AUCTION_TRANSPARENT=3
    public double StartingPrice { get; init; } = double.MaxValue;
    public double StockRefPrice { get; init; } = double.MaxValue;
    public double Delta { get; init; } = double.MaxValue;

    /* pegged to stock and VOL orders only */
    public double StockRangeLower { get; init; } = double.MaxValue;
    public double StockRangeUpper { get; init; } = double.MaxValue;

    public double Volatility { get; init; } = double.MaxValue;
    public int VolatilityType { get; init; } = int.MaxValue;     // 1=daily IV, 2=annual
    public int ContinuousUpdate { get; init; } = 0;
    public int ReferencePriceType { get; init; } = int.MaxValue; // 1=Average (mid), 2=BidOrAsk

    public string DeltaNeutralOrderType { get; init; } = "";
    public double DeltaNeutralAuxPrice { get; init; } = double.MaxValue;
    public int DeltaNeutralConId { get; init; } = 0;
    public string DeltaNeutralSettlingFirm { get; init; } = "";
    public string DeltaNeutralClearingAccount { get; init; } = "";
    public string DeltaNeutralClearingIntent { get; init; } = "";
    public string DeltaNeutralOpenClose { get; init; } = "";
    public bool DeltaNeutralShortSale { get; init; } = false;
    public int DeltaNeutralShortSaleSlot { get; init; } = 0;
    public string DeltaNeutralDesignatedLocation { get; init; } = "";

    public int ScaleInitLevelSize { get; init; } = int.MaxValue;
    public int ScaleSubsLevelSize { get; init; } = int.MaxValue;
    public double ScalePriceIncrement { get; init; } = double.MaxValue;
    public double ScalePriceAdjustValue { get; init; } = double.MaxValue;
    public int ScalePriceAdjustInterval { get; init; } = int.MaxValue;
    public double ScaleProfitOffset { get; init; } = double.MaxValue;
    public bool ScaleAutoReset { get; init; } = false;
    public int ScaleInitPosition { get; init; } = int.MaxValue;
    public int ScaleInitFillQty { get; init; } = int.MaxValue;
    public bool ScaleRandomPercent { get; init; } = false;

    public string HedgeType { get; init; }                       // F, D, B, P, Pair
    public string HedgeParam { get; init; }                      // 'beta=X' for Beta, 'ratio=Y' for Pair

    public string Account { get; init; }
    public string SettlingFirm { get; init; }
    public string ClearingAccount { get; init; }
    public string ClearingIntent { get; init; }                  // ""(Default), IB, Away, PTA (post trade allocation)

    public string AlgoStrategy { get; init; }
    /// <summary>
    /// Record equality compares list members by reference, so two orders holding separate lists
    /// with the same pairs are not equal. A with-expression copies the reference, so the copy
    /// shares this list.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> AlgoParams { get; init; } = [];

    public bool WhatIf { get; init; } = false;                   // Order won't be placed, only evaluated for information

    public string AlgoId { get; init; }                          // Identifier for the algorithm order
    public bool NotHeld { get; init; } = false;

    /// <summary>
    /// This list alone is declared nullable, so consumers must accept null here as well as the
    /// empty default.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>>? SmartComboRoutingParams { get; init; } = [];

    /// <summary>
    /// The same reference equality and sharing under with applies to this list and the next one.
    /// </summary>
    public IReadOnlyList<double> OrderComboLegs { get; init; } = [];   // price per leg
    public IReadOnlyList<KeyValuePair<string, string>> OrderMiscOptions { get; init; } = [];

    public string ActiveStartTime { get; init; } = "";
    public string ActiveStopTime { get; init; } = "";
    public string ScaleTable { get; init; } = "";
    public string ModelCode { get; init; }
    public string ExtOperator { get; init; } = "";

    /* native cash quantity */
    public double CashQty { get; init; } = double.MaxValue;

    public string Mifid2DecisionMaker { get; init; } = "";
    public string Mifid2DecisionAlgo { get; init; } = "";
    public string Mifid2ExecutionTrader { get; init; } = "";
    public string Mifid2ExecutionAlgo { get; init; } = "";

    public bool DontUseAutoPriceForHedge { get; init; } = false;
    public bool AutoCancelParent { get; init; } = false;
    public bool ImbalanceOnly { get; init; } = false;
    public string AdvancedErrorOverride { get; init; } = "";
    public string ManualOrderTime { get; init; } = "";
    public int MinTradeQty { get; init; } = int.MaxValue;
    public int MinCompeteSize { get; init; } = int.MaxValue;
    public double CompeteAgainstBestOffset { get; init; } = double.MaxValue;
    public double MidOffsetAtWhole { get; init; } = double.MaxValue;
    public double MidOffsetAtHalf { get; init; } = double.MaxValue;

    public string CustomerAccount { get; init; } = "";
    public bool ProfessionalCustomer { get; init; } = false;

    public bool IncludeOvernight { get; init; } = false;
    public int ManualOrderIndicator { get; init; } = int.MaxValue;

    public bool RandomizeSize { get; init; } = false;
    public bool RandomizePrice { get; init; } = false;

    /* pegged-to-benchmark fields */
    public int ReferenceContractId { get; init; } = 0;
    public bool IsPeggedChangeAmountDecrease { get; init; } = false;
    public double PeggedChangeAmount { get; init; } = 0;
    public double ReferenceChangeAmount { get; init; } = 0;
    public string ReferenceExchange { get; init; }

    /* adjusted-order fields */
    public string AdjustedOrderType { get; init; }
    public double TriggerPrice { get; init; } = double.MaxValue;
    public double LmtPriceOffset { get; init; } = double.MaxValue;
    public double AdjustedStopPrice { get; init; } = double.MaxValue;
    public double AdjustedStopLimitPrice { get; init; } = double.MaxValue;
    public double AdjustedTrailingAmount { get; init; } = double.MaxValue;
    public int AdjustableTrailingUnit { get; init; } = 0;

    /// <summary>
    /// The initializer runs for each new order, so every order made without a Tier gets its own
    /// default instance.
    /// </summary>
    public WireSoftDollarTier Tier { get; init; } = new();

    public bool IsOmsContainer { get; init; } = false;
    public bool DiscretionaryUpToLimitPrice { get; init; } = false;
    /// <summary>
    /// null means no preference was given, which is distinct from an explicit false.
    /// </summary>
    public bool? UsePriceMgmtAlgo { get; init; } = null;

    public int Duration { get; init; } = int.MaxValue;

    public int PostToAts { get; init; } = int.MaxValue;
}
