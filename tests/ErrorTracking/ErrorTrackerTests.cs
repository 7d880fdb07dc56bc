using System.Net;
using System.Text.Json;
using ElsaLor.ErrorTracking;

namespace ElsaLor.Tests.ErrorTracking;

public class ErrorTrackerTests
{
    [Fact]
    public async Task A_captured_exception_reaches_the_host_with_its_chain()
    {
        using var host = new CaptureHost();
        var tracker = ErrorTracker.Create(new ErrorTrackingSettings { ProjectToken = "phc_test", Host = host.Url });

        tracker.Capture("cli", new InvalidOperationException("outer", new TimeoutException("inner")), "run-1");
        await tracker.DisposeAsync();

        using var body = JsonDocument.Parse(Assert.Single(host.Bodies));
        Assert.Equal("phc_test", body.RootElement.GetProperty("api_key").GetString());
        var evt = Assert.Single(body.RootElement.GetProperty("batch").EnumerateArray());
        Assert.Equal("$exception", evt.GetProperty("event").GetString());
        Assert.Equal("run-1", evt.GetProperty("distinct_id").GetString());
        var props = evt.GetProperty("properties");
        Assert.Equal("cli", props.GetProperty("component").GetString());
        Assert.Equal(["outer", "inner"], props.GetProperty("$exception_list").EnumerateArray()
            .Select(e => e.GetProperty("value").GetString()));
    }

    [Fact]
    public async Task Nothing_is_sent_without_a_token()
    {
        using var host = new CaptureHost();
        var tracker = ErrorTracker.Create(new ErrorTrackingSettings { Host = host.Url });

        tracker.Capture("cli", new InvalidOperationException("boom"));
        await tracker.DisposeAsync();

        Assert.False(tracker.IsEnabled);
        Assert.Empty(host.Bodies);
    }
}
