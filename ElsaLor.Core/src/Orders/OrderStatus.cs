/*
 * Eight order states; New, having value zero, is the default.
 */
namespace ElsaLor.Core.Orders;

public enum OrderStatus
{
    New,
    Submitted,
    PartiallyFilled,
    Filled,
    Cancelled,
    Rejected,
    Expired,
    AwaitingApproval,
}
