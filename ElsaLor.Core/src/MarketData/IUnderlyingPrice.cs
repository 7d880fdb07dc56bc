/*
 * Exposes a single read-only decimal price for the underlying.
 */
namespace ElsaLor.Core.MarketData;

public interface IUnderlyingPrice
{
    decimal Underlying { get; }
}
