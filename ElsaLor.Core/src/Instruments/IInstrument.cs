namespace ElsaLor.Core.Instruments;

/// <summary>
/// A tradable instrument.
/// </summary>
public interface IInstrument
{
    /// <summary>Root tradable identifier (option root or underlying ticker).</summary>
    string Symbol { get; }

    /// <summary>Quantity per contract unit.</summary>
    decimal Multiplier { get; }
}
