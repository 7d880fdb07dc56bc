/*
 * Immutable records pairing an action's bid and ask with its max loss before and after.
 */
namespace ElsaLor.Live.Approval;

public sealed record MaxLoss(MaxLossKind Kind, decimal? Dollars = null);

public sealed record ActionPricing(decimal? Bid, decimal? Ask, MaxLoss? Before, MaxLoss? After,
    PriceBasis? Basis, decimal? Underlying = null);
