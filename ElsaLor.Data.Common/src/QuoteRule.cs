namespace ElsaLor.Data.Common;

/// <summary>
/// How a rejected contract's quote compared with the standard it was held to.
/// </summary>
public enum QuoteRule
{
    /// <summary>Deep ITM with a zero bid and a real ask.</summary>
    ItmZeroBid,

    /// <summary>The quote was lost.</summary>
    LostQuote,

    /// <summary>The quote was pulled from the tape.</summary>
    PulledQuote,

    /// <summary>The quote was blown out.</summary>
    BlownOutQuote,
}
