/*
 * Per-instrument quote lookup; the nullable result lets an instrument have no quote.
 */
using ElsaLor.Core.Instruments;

namespace ElsaLor.Core.MarketData;

public interface IMarketPrices
{
    Quote? GetQuote(IInstrument instrument);
}
