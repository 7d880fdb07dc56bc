using ElsaLor.Core.Instruments;
using ElsaLor.Core.MarketData;

namespace ElsaLor.Core.Indicators;

/// <summary>Which field of which instrument's quote feeds an indicator.</summary>
public sealed record PriceSource(IInstrument Instrument, PriceField Field)
{
    public static PriceSource Last(IInstrument instrument) => new(instrument, PriceField.Last);

    /// <summary>The field's value in <paramref name="quote"/>, or null when the quote lacks it.</summary>
    public decimal? Select(Quote quote) => Field switch
    {
        PriceField.Bid => quote.Bid,
        PriceField.Ask => quote.Ask,
        PriceField.Mid => quote.Mid,
        _ => quote.Last,
    };
}
