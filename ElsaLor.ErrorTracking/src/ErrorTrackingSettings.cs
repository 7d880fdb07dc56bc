using System.Reflection;

namespace ElsaLor.ErrorTracking
{
    public sealed record ErrorTrackingSettings
    {
        public string ProjectToken { get; init; } = ""; // PostHog project api_key; empty disables
        public const string DefaultHost = "https://eu.i.posthog.com";
        public string Host { get; init; } = DefaultHost;     // eu.i.posthog.com, us.i.posthog.com, or self-hosted
        public string Environment { get; init; } = "production";
        public string Release { get; init; } = "unknown";         // git SHA / app version (per-build)

        /// <summary>
        /// Needs a non-blank token and an absolute http or https host; anything else leaves
        /// tracking off instead of failing at startup.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(ProjectToken)
            && Uri.TryCreate(Host, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

        /// <summary>
        /// The assembly's informational version, or <c>unknown</c> when it has none.
        /// </summary>
        public static string ReleaseOf(System.Reflection.Assembly assembly)
        {
            // Falls back to the same value as the Release default when the attribute is absent.
            return assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        }
    }
}
