using ElsaLor.Options;

namespace ElsaLor.Data.Common;

/// <summary>Opening open interest, per contract and in total, for every series.</summary>
public interface IOpenInterestSource
{
    /// <summary>
    /// Loads the opening open interest of every series of the root on the given date.
    /// </summary>
    Task<OpenInterestDay> LoadAsync(Root root, DateOnly date, CancellationToken ct);
}
