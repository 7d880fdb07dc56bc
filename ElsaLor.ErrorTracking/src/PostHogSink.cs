/*
 * Hands each tracked error to a PostHog client built from the settings: a real exception goes
 * through CaptureException, otherwise the prebuilt properties go out as an $exception event. Flush
 * and dispose pass straight to the client.
 */
using System.Net.Http;
using PostHog;

namespace ElsaLor.ErrorTracking
{
    internal sealed class PostHogSink : IErrorSink
    {
        readonly IPostHogClient _client;

        public PostHogSink(ErrorTrackingSettings settings, IHttpClientFactory? http)
        {
            var options = new PostHogOptions
            {
                ProjectToken = settings.ProjectToken,
                HostUrl = new Uri(settings.Host),
                MaxRetries = 1,
            };
            _client = new PostHogClient(options,
                featureFlagCache: null, httpClientFactory: http ?? new ShortTimeoutHttpClientFactory());
        }

        public void Send(TrackedError error)
        {
            // Copies the properties so the client gets its own dictionary rather than the
            // caller's.
            var properties = new Dictionary<string, object?>(error.Properties);
            if (error.Exception != null)
                _client.CaptureException(error.Exception, error.DistinctId, properties);
            else
                _client.Capture(error.DistinctId, "$exception", properties);
        }

        public Task FlushAsync() => _client.FlushAsync();

        public ValueTask DisposeAsync() => _client.DisposeAsync();
    }

    internal sealed class ShortTimeoutHttpClientFactory : IHttpClientFactory
    {
        /// <summary>
        /// Used when no factory is given; each client gives up on a request after ten seconds.
        /// </summary>
        public HttpClient CreateClient(string name) => new() { Timeout = TimeSpan.FromSeconds(10) };
    }
}
