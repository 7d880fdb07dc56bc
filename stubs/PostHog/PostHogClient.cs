// Stand-in for PostHog's .NET client, which NuGet does not serve here: only the members
// ElsaLor.ErrorTracking's PostHogSink calls. Events are queued on capture and sent as one batch
// (POST {host}/batch/ with the project token) on FlushAsync and DisposeAsync.
using System.Collections.Concurrent;
using System.Net.Http.Json;

namespace PostHog;

public interface IPostHogClient : IAsyncDisposable
{
    void CaptureException(Exception exception, string distinctId, Dictionary<string, object?> properties);
    void Capture(string distinctId, string eventName, Dictionary<string, object?> properties);
    Task FlushAsync();
}

public sealed class PostHogOptions
{
    public string ProjectToken { get; set; } = "";
    public required Uri HostUrl { get; set; }
    public int MaxRetries { get; set; }
}

/// <summary>
/// The featureFlagCache argument is ignored and this stub has no feature-flag calls, whereas
/// PostHog's .NET client uses such a cache to evaluate feature flags.
/// </summary>
public sealed class PostHogClient(PostHogOptions options, object? featureFlagCache = null, IHttpClientFactory? httpClientFactory = null)
    : IPostHogClient
{
    readonly ConcurrentQueue<Dictionary<string, object?>> _queue = new();
    readonly HttpClient _http = (httpClientFactory?.CreateClient("PostHog")) ?? new HttpClient();

    public void Capture(string distinctId, string eventName, Dictionary<string, object?> properties)
        => _queue.Enqueue(new()
        {
            ["event"] = eventName,
            ["distinct_id"] = distinctId,
            ["properties"] = properties,
            ["timestamp"] = DateTimeOffset.UtcNow,
        });

    /// <summary>An <c>$exception</c> event whose list holds the exception and each inner one, outermost first.</summary>
    public void CaptureException(Exception exception, string distinctId, Dictionary<string, object?> properties)
    {
        var chain = new List<Exception>();
        for (var e = exception; e != null; e = e.InnerException) chain.Add(e);
        properties["$exception_list"] = chain.Select((e, i) => new Dictionary<string, object?>
        {
            ["type"] = e.GetType().FullName,
            ["value"] = e.Message,
            ["mechanism"] = new Dictionary<string, object?> { ["type"] = i == 0 ? "generic" : "chained", ["handled"] = true, ["synthetic"] = false },
            ["stacktrace"] = new Dictionary<string, object?>
            {
                ["type"] = "raw",
                ["frames"] = new System.Diagnostics.StackTrace(e, true).GetFrames().Select(f => new Dictionary<string, object?>
                {
                    ["platform"] = "custom",
                    ["lang"] = "dotnet",
                    ["function"] = f.GetMethod()?.Name,
                    ["module"] = f.GetMethod()?.DeclaringType?.FullName,
                    ["abs_path"] = f.GetFileName(),
                    ["lineno"] = f.GetFileLineNumber(),
                }).ToArray(),
            },
        }).ToArray();
        properties["$exception_type"] = exception.GetType().FullName;
        properties["$exception_message"] = exception.Message;
        Capture(distinctId, "$exception", properties);
    }

    public async Task FlushAsync()
    {
        var batch = new List<Dictionary<string, object?>>();
        while (_queue.TryDequeue(out var item)) batch.Add(item);
        if (batch.Count == 0) return;
        var body = new Dictionary<string, object?> { ["api_key"] = options.ProjectToken, ["batch"] = batch };
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await _http.PostAsJsonAsync(new Uri(options.HostUrl, "batch/"), body);
                if (response.IsSuccessStatusCode || attempt >= options.MaxRetries) return;
            }
            catch (HttpRequestException) when (attempt < options.MaxRetries) { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await FlushAsync();
        _http.Dispose();
    }
}
