/*
 * Two order durations; Day, having value zero, is the default.
 */
namespace ElsaLor.Core.Orders;

public enum TimeInForce
{
    Day,
    Gtc,
}
