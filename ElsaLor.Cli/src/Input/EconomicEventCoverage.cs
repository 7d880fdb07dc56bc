using System.Globalization;
using ElsaLor.Core.Calendars;

namespace ElsaLor.Cli.Input;

/// <summary>
/// Start-of-run coverage check. The engine needs each kind known through the run's end; a
/// calendar that ends soon means a live session manages nothing from some day, and that otherwise
/// appears as unexplained dead days rather than a visible limit. One warning per kind, ordered by
/// kind.
/// </summary>
public static class EconomicEventCoverage
{
    /// <summary>How far ahead a calendar must reach to stay quiet.</summary>
    private const int WarnWithinDays = 30;

    public static IReadOnlyList<string> Warnings(EconomicEventSet set, DateOnly today)
    {
        var lines = new List<string>();
        // Iterating the enum gives a stable order by kind value, independent of the dictionary's
        // order.
        foreach (var kind in Enum.GetValues<EconomicEventKind>())
        {
            if (!set.KnownThrough.TryGetValue(kind, out var through)) continue; // not monitored: silent
            // Quiet only when coverage reaches at least 30 days past today. With today 2024-06-01,
            // a calendar ending 2024-07-01 is quiet, while one ending 2024-06-30 warns.
            if (through >= today.AddDays(WarnWithinDays)) continue;

            lines.Add(
                $"The event calendar for {EconomicEventKindNames.Display(kind)} ends on " +
                $"{through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}, less than {WarnWithinDays} days away. " +
                "Restart this live run once the app has fetched a newer calendar.");
        }
        return lines;
    }
}
