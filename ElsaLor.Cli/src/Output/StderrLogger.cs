using System.Globalization;
using ElsaLor.Contracts;
using ElsaLor.Core.Strategies;

namespace ElsaLor.Cli.Output;

/// <summary>
/// The run's log on stderr, one line an entry, since stdout carries the events. While a market
/// clock is known a line opens with its market time, as <see cref="LogLineMarketTime"/> says.
/// </summary>
public sealed class StderrLogger(TextWriter stderr) : IStrategyLogger, IMarketTimeStampedLogger
{
    private Func<DateTimeOffset?>? _marketTime;

    public void StampWith(Func<DateTimeOffset?>? marketTime) => _marketTime = marketTime;

    public void Info(string message) => Write("info", message);

    public void Warn(string message) => Write("warn", message);

    public void Error(string message) => Write("error", message);

    private void Write(string level, string message)
    {
        var stamp = _marketTime?.Invoke() is { } at
            ? LogLineMarketTime.Marker + at.ToString(LogLineMarketTime.Format, CultureInfo.InvariantCulture) + " "
            : "";
        lock (stderr) stderr.WriteLine($"{stamp}{level}: {message}");
    }
}
