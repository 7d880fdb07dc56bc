namespace ElsaLor.Core.Strategies;

/// <summary>
/// A logger whose entry time can be taken from the market clock rather than the wall clock.
/// </summary>
public interface IMarketTimeStampedLogger
{
    /// <summary>
    /// Takes its entry times from <paramref name="marketTime"/>.
    /// </summary>
    void StampWith(Func<DateTimeOffset?>? marketTime);
}
