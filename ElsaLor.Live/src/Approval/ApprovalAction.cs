/*
 * Carries one approval action's order, role, optional new net limit and pricing.
 */
using ElsaLor.Core.Orders;

namespace ElsaLor.Live.Approval;

public sealed record ApprovalAction(
    ApprovalActionKind Kind,
    Order Order,
    ApprovalRole Role,
    decimal? NewNetLimit,
    ActionPricing Pricing);
