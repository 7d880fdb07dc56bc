/*
 * Four order kinds; Market, having value zero, is the default.
 */
namespace ElsaLor.Core.Orders;

public enum OrderType
{
    Market,
    Limit,
    Stop,
    StopLimit,
}
