namespace ElsaLor.Core.Instruments;

/// <summary>A cash index, such as an option's underlying; equal by symbol.</summary>
public sealed record IndexInstrument(string Symbol) : IInstrument
{
    public decimal Multiplier => 1m;
}

/// <summary>A share; equal by symbol.</summary>
public sealed record EquityInstrument(string Symbol) : IInstrument
{
    public decimal Multiplier => 1m;
}
