/*
 * A contract exposing a single read-only DaySession value named Day.
 */
namespace ElsaLor.Core.MarketData;

public interface IDayPrices
{
    DaySession Day { get; }
}
