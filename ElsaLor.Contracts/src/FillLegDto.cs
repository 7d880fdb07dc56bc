namespace ElsaLor.Contracts;

/// <summary>
/// One leg of a fill instruction, in business units. <c>Multiplier == 0</c>
/// means "resolve via the registry"; a non-zero value is an explicit
/// override. <c>TradeSeq</c> is the decisive ↔ lifecycle-row link.
/// </summary>
public sealed record FillLegDto(string Symbol, int SignedQuantity, decimal Price, decimal Multiplier = 0m,
    int? TradeSeq = null);
