/*
 * Checks that an ErrorTracker given a host but no token sends nothing: it captures one exception,
 * disposes the tracker, and then expects the CaptureHost to have received no request body.
 */
using ElsaLor.ErrorTracking;

namespace ElsaLor.Tests.ErrorTracking;

public class ErrorTrackerTests
{
    [Fact]
    public async Task Nothing_is_sent_without_a_token()
    {
        using var host = new CaptureHost();
        var tracker = ErrorTracker.Create(new ErrorTrackingSettings { Host = host.Url });

        tracker.Capture("cli", new InvalidOperationException("boom"));
        await tracker.DisposeAsync();

        Assert.Empty(host.Bodies);
    }
}
