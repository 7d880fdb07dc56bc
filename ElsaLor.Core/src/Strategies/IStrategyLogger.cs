namespace ElsaLor.Core.Strategies;

/// <summary>
/// Thin framework logging surface for strategies.
/// </summary>
public interface IStrategyLogger
{
    /// <summary>
    /// Plain strings only, so callers format messages before logging.
    /// </summary>
    void Info(string message);
    void Warn(string message);
    void Error(string message);
}
