namespace ElsaLor.Options;

/// <summary>
/// The option data a strategy may declare beyond quotes; each flag is opt-in.
/// </summary>
[Flags]
public enum OptionData
{
    None = 0,
    OpenInterest = 1,
}
