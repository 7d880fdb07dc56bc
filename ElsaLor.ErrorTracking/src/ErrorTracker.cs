namespace ElsaLor.ErrorTracking
{
    /// <summary>
    /// Sends captured exceptions to PostHog error tracking. Never throws and never blocks
    /// the caller: capture errors are swallowed so monitoring can't take the app down.
    /// </summary>
    public sealed class ErrorTracker : IAsyncDisposable
    {
        readonly ErrorTrackingSettings _settings;
        readonly IErrorSink? _sink;

        ErrorTracker(ErrorTrackingSettings settings, IErrorSink? sink)
        {
            _settings = settings;
            _sink = sink;
        }

        public static ErrorTracker Create(ErrorTrackingSettings settings, System.Net.Http.IHttpClientFactory? http = null)
        {
            ArgumentNullException.ThrowIfNull(settings);
            // An unconfigured tracker is the shared Disabled instance, whose null sink makes every
            // capture a no-op.
            if (!settings.IsConfigured) return Disabled;
            return new(settings, new PostHogSink(settings, http));
        }

        /// <summary>A tracker that records each captured error instead of sending it, for tests.</summary>
        public static ErrorTracker Recording(
            System.Collections.Concurrent.ConcurrentQueue<TrackedError> sent,
            ErrorTrackingSettings? settings = null)
            => new(settings ?? new ErrorTrackingSettings { ProjectToken = "phc_recording" }, new RecordingSink(sent));

        /// <summary>A tracker over a recording or failing sink, so the rest of the behaviour can be tested.</summary>
        internal static ErrorTracker ForSink(IErrorSink sink, ErrorTrackingSettings settings)
            => new(settings, sink);

        // Installed once when the process settings are applied, on whichever
        // thread starts up. The per-flow layer below is for any further caller.
        static ErrorTracker s_process = new(new(), null);
        /// <summary>
        /// Ambient per async flow, so a Use override in one request never leaks into another
        /// running at the same time.
        /// </summary>
        static readonly AsyncLocal<ErrorTracker?> s_flow = new();

        /// <summary>A tracker that sends nothing.</summary>
        public static ErrorTracker Disabled { get; } = s_process;

        /// <summary>
        /// The tracker the current call should report to, falling back to the process one.
        /// </summary>
        public static ErrorTracker Current => s_flow.Value ?? s_process;

        /// <summary>The process default, once, when settings are applied.</summary>
        public static void Install(ErrorTracker tracker)
            => s_process = tracker ?? throw new ArgumentNullException(nameof(tracker));

        /// <summary>
        /// Temporarily overrides <see cref="Current"/> for the rest of this flow, and
        /// restores the previous one when disposed. Flows into anything started inside
        /// it, since it is an ambient value rather than a thread-static.
        /// </summary>
        public static IDisposable Use(ErrorTracker tracker)
        {
            // Checked before touching the ambient value so a failed call leaves the current
            // override unchanged.
            ArgumentNullException.ThrowIfNull(tracker);
            var previous = s_flow.Value;
            s_flow.Value = tracker;
            return new Restore(previous);
        }

        sealed class Restore(ErrorTracker? previous) : IDisposable
        {
            /// <summary>
            /// Restores the value seen when Use was called, so nested overrides must be disposed in
            /// reverse order to unwind correctly.
            /// </summary>
            public void Dispose() => s_flow.Value = previous;
        }

        /// <summary>
        /// Only a tracker built without a sink is disabled; Recording and ForSink trackers always
        /// count as enabled.
        /// </summary>
        public bool IsEnabled => _sink != null;

        public void Capture(string component, Exception exception,
            string? distinctId = null, IReadOnlyDictionary<string, object?>? tags = null)
        {
            if (_sink == null) return;
            try
            {
                // A null or blank distinct id falls back to the component name, so events always
                // carry a non-empty id.
                var id = string.IsNullOrWhiteSpace(distinctId) ? component : distinctId!;
                _sink.Send(new TrackedError(id, exception, Properties(component, tags)));
            }
            catch
            {
                // Tracking must never take the caller down with it.
            }
        }

        /// <summary>
        /// Reports a failure whose stack trace and exception chain were read from source
        /// rather than taken from the process. The chain reports as PostHog reads
        /// <c>$exception_list</c>: a list with one entry per link. Without a chain, a
        /// single synthetic entry carries the failure's type and message.
        /// </summary>
        public void CaptureFailure(string component, ReportedFailure failure,
            IReadOnlyDictionary<string, object?>? tags = null)
        {
            if (_sink == null) return;
            try
            {
                var properties = Properties(component, tags);
                // A non-empty chain gives one entry per link with the first marked generic and
                // later ones chained; a null or empty chain falls back to a single synthetic entry
                // built from the failure's own type and message.
                properties["$exception_list"] = failure.Chain is { Count: > 0 } chain
                    ? chain.Select((exception, i) => ExceptionEntry(exception, i > 0)).ToArray<object>()
                    : [new Dictionary<string, object?>
                        { ["type"] = failure.Type, ["value"] = failure.Message, ["mechanism"] = Mechanism(true) }];
                properties["$exception_type"] = failure.Type;
                properties["$exception_message"] = failure.Message;
                properties["$exception_level"] = "error";
                // Fingerprint parts are joined in order, so ["Timeout", "Orders"] groups as
                // "Timeout | Orders" and reordering the parts starts a new group.
                properties["$exception_fingerprint"] = string.Join(" | ", failure.Fingerprint);
                // No real exception exists here, so the component serves as the distinct id and
                // the sink sends a plain $exception event.
                _sink.Send(new TrackedError(component, null, properties));
            }
            catch
            {
                // Tracking must never take the caller down with it.
            }
        }

        /// <summary>
        /// One link of the chain: the first as a generic one, every later one as chained.
        /// </summary>
        static Dictionary<string, object?> ExceptionEntry(ReportedException exception, bool chained) => new()
        {
            ["type"] = exception.Type,
            ["value"] = exception.Message,
            ["mechanism"] = chained ? ChainedMechanism() : Mechanism(false),
            ["stacktrace"] = new Dictionary<string, object?>
            {
                ["type"] = "raw",
                ["frames"] = exception.Frames.Select(frame => new Dictionary<string, object?>
                {
                    ["platform"] = "custom",
                    ["lang"] = "dotnet",
                    ["filename"] = Path.GetFileName(frame.File),
                    ["abs_path"] = frame.File,
                    ["function"] = frame.Function,
                    ["module"] = frame.Module,
                    ["lineno"] = frame.Line,
                    ["colno"] = frame.Column,
                }).ToArray(),
            },
        };

        /// <summary>A handled, generic mechanism; synthetic when no real exception stands behind it.</summary>
        static Dictionary<string, object?> Mechanism(bool synthetic) => new()
        {
            ["type"] = "generic",
            ["handled"] = true,
            ["synthetic"] = synthetic,
            ["source"] = "",
        };

        /// <summary>The mechanism of a link that follows the first in the chain.</summary>
        static Dictionary<string, object?> ChainedMechanism() => new()
        {
            ["type"] = "chained",
            ["synthetic"] = false,
            ["source"] = "",
        };

        Dictionary<string, object?> Properties(string component, IReadOnlyDictionary<string, object?>? tags)
        {
            // Tags are copied first so the fixed keys below overwrite any caller tag of the same
            // name, and the caller's dictionary is never modified.
            var properties = tags == null
                ? new Dictionary<string, object?>()
                : new Dictionary<string, object?>(tags);
            properties["component"] = component;
            properties["environment"] = _settings.Environment;
            properties["release"] = _settings.Release;
            // Errors are operational, not per-user; keep them off person profiles.
            properties["$process_person_profile"] = false;
            // Pairs with the person-profile flag above so no location is derived from the sending
            // machine.
            properties["$geoip_disable"] = true;
            return properties;
        }

        /// <summary>Bounds shutdown even if the network is hanging.</summary>
        public static readonly TimeSpan DisposeTimeout = TimeSpan.FromSeconds(3);

        public async Task FlushAsync(TimeSpan timeout)
        {
            if (_sink == null) return;
            // WaitAsync only stops waiting after the timeout; the flush itself may still be
            // running in the background.
            try { await _sink.FlushAsync().WaitAsync(timeout); }
            catch { /* best-effort shutdown flush */ }
        }

        public async ValueTask DisposeAsync()
        {
            if (_sink == null) return;
            // Bounded by DisposeTimeout so shutdown cannot hang on a stalled network.
            try { await _sink.DisposeAsync().AsTask().WaitAsync(DisposeTimeout); }
            catch { /* swallow timeouts and cancellations. */ }
        }
    }
}
