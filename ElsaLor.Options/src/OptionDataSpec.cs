namespace ElsaLor.Options;

/// <summary>
/// Which slices an <c>IOptionDataProvider</c> fetches for an underlying-and-window —
/// each <see cref="OptionData"/> flag is independently opt-in: nothing is fetched
/// unless its flag is set.
/// </summary>
public sealed record OptionDataSpec
{
    /// <summary>Fetches nothing.</summary>
    public static readonly OptionDataSpec None = new(OptionData.None);

    /// <summary>
    /// Private, so instances come only from None and Of, which returns the shared None for
    /// OptionData.None.
    /// </summary>
    private OptionDataSpec(OptionData data) => Data = data;

    public OptionData Data { get; }

    /// <summary>Total — <see cref="OptionData.None"/> (<c>0</c>) maps to <see cref="None"/>.</summary>
    public static OptionDataSpec Of(OptionData data) =>
        data == OptionData.None ? None : new OptionDataSpec(data);

    /// <summary>True iff every bit of <paramref name="flag"/> is set in <see cref="Data"/>. <see cref="OptionData.None"/> itself is never "has" — its 0 has no bits.</summary>
    public bool Has(OptionData flag) => flag != OptionData.None && (Data & flag) == flag;
}
