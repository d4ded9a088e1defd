using System;
using System.Net.Http;

namespace TelmeLor
{
    /// <summary>
    /// Process-wide client-identity state the host plugin populates at startup.
    /// </summary>
    public static class ClientInfo
    {
        public const string HeaderName = "X-Dorsaro-Plugin-Version";

        /// <summary>
        /// Plugin version value to emit, set by the host plugin.
        /// <see langword="null"/> or empty suppresses emission entirely.
        /// </summary>
        public static string PluginVersionHeaderValue { get; set; }

        /// <summary>
        /// Apply the observed-version header to a shared <see cref="HttpClient"/>.
        /// Subsequent calls replace the value in place.
        /// </summary>
        public static void ApplyTo(HttpClient client)
        {
            if (client == null) return;
            var value = PluginVersionHeaderValue;
            if (string.IsNullOrEmpty(value)) return;
            // HttpClient.DefaultRequestHeaders.TryAddWithoutValidation appends a
            // second header on repeat calls; submitting via Remove + Add keeps
            // the header single-valued across reconfigurations.
            client.DefaultRequestHeaders.Remove(HeaderName);
            client.DefaultRequestHeaders.TryAddWithoutValidation(HeaderName, value);
        }

        /// <summary>
        /// Apply the observed-version header to one outgoing request.
        /// </summary>
        public static void ApplyTo(HttpRequestMessage request)
        {
            if (request == null) return;
            var value = PluginVersionHeaderValue;
            if (string.IsNullOrEmpty(value)) return;
            request.Headers.Remove(HeaderName);
            request.Headers.TryAddWithoutValidation(HeaderName, value);
        }
    }
}
