namespace ElsaLor.Ibkr.Wire.Dtos;

/// <summary>
/// The contract a request names or a message describes. Strings left null go out as empty fields;
/// a strike of 0 means no strike.
/// </summary>
public sealed record WireContract
{
    public int ConId { get; init; }
    public string? Symbol { get; init; }
    public string? SecType { get; init; }
    public string? LastTradeDateOrContractMonth { get; init; }
    public double Strike { get; init; }
    public string? Right { get; init; }
    public string? Multiplier { get; init; }
    public string? Exchange { get; init; }
    public string? PrimaryExch { get; init; }
    public string? Currency { get; init; }
    public string? LocalSymbol { get; init; }
    public string? TradingClass { get; init; }
    public bool IncludeExpired { get; init; }
    public string? SecIdType { get; init; }
    public string? SecId { get; init; }
    /// <summary>
    /// The legs of a "BAG" contract; empty for every other security type.
    /// </summary>
    public IReadOnlyList<WireComboLeg> ComboLegs { get; init; } = [];
}

/// <summary>
/// One leg of a "BAG" contract: the leg's conId, its ratio and its own BUY/SELL action.
/// </summary>
public sealed record WireComboLeg
{
    public int ConId { get; init; }
    public int Ratio { get; init; }
    public string Action { get; init; } = "";
    public string Exchange { get; init; } = "";
    /// <summary>0 = same as the parent order, 1 = open, 2 = close.</summary>
    public int OpenClose { get; init; }
    public int ShortSaleSlot { get; init; }
    public string DesignatedLocation { get; init; } = "";
    /// <summary>-1 is the unset value, as on <see cref="WireOrder.ExemptCode"/>.</summary>
    public int ExemptCode { get; init; } = -1;
}
