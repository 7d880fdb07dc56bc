namespace ElsaLor.Core.Strategies;

/// <summary>
/// How often OnData runs: every <see cref="Interval"/>, the first slice always due. No interval
/// (<see cref="None"/>, the default) means OnData never runs.
/// </summary>
public readonly record struct Cadence(TimeSpan? Interval)
{
    public static Cadence None => default;
    public static Cadence EveryMinute => Every(TimeSpan.FromMinutes(1));

    public static Cadence Every(TimeSpan interval) => interval > TimeSpan.Zero
        ? new Cadence(interval)
        : throw new ArgumentOutOfRangeException(nameof(interval), interval, "A cadence interval must be positive.");

    public bool IsEnabled => Interval is not null;
}
