namespace ElsaLor.Live.InteractiveBrokers;

/// <summary>How many market-data lines a strategy's chain may use, derived from the line allowance the
/// account declares.</summary>
public static class IbkrLineBudget
{
    /// <summary>The lines the strategy's own session draws apart from the chain: the underlying.</summary>
    public const int IndexLine = 1;

    /// <summary>Spare lines held back beyond the chain and the index line.</summary>
    public const int Reserve = 10;

    /// <summary>The line allowance used when the settings declare none.</summary>
    public const int DefaultAllowance = 100;

    /// <summary>The declared allowance itself, for diagnostics that quote it.</summary>
    public static int ResolveAllowance(string settingsJson) =>
        IbkrSettingsJson.Parse(settingsJson).Int("marketDataLines") ?? DefaultAllowance;

    /// <summary>The chain's contract allowance: what is left of the line allowance after the index line
    /// and the reserve, never below one.</summary>
    public static int ForAllowance(int allowance) => Math.Max(1, allowance - IndexLine - Reserve);
}
