/*
 * Read-only position holding an instrument, an integer quantity, an average price and an open
 * flag.
 */
using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.Portfolios;

public interface IPosition
{
    IInstrument Instrument { get; }
    int Quantity { get; }
    decimal AveragePrice { get; }
    bool IsOpen { get; }
}
