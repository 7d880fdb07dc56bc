namespace ElsaLor.Options;

/// <summary>Expiry choice on a selector.</summary>
public static class OptionChainExtensions
{
    /// <summary>
    /// Each day, keeps only the expiry closest to each of <paramref name="dteTargets"/> days out; an
    /// expiry the strategy holds keeps streaming as it ages. A band's choice, not a universe's.
    /// </summary>
    public static OptionSelector NearestExpiries(this OptionSelector selector, params int[] dteTargets) =>
        selector with { NearestDteTargets = [.. dteTargets] };
}
