using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TelmeLor
{
    /// <summary>
    /// Server-side identity lookups against the backend <c>/api/*</c> surface.
    ///
    /// This class only asks "given this bearer token, which account does the
    /// server say it belongs to?".
    ///
    /// Network failures, non-2xx responses, missing fields, or empty bodies
    /// all collapse to <see langword="null"/> so callers can uniformly fall
    /// back.
    /// </summary>
    public static class ServerIdentity
    {
        // Single shared HttpClient. Reusing one avoids socket exhaustion under
        // concurrent account-id lookups.
        private static readonly HttpClient _httpClient = CreateClient();

        private static HttpClient CreateClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return client;
        }

        /// <summary>
        /// Resolve the server-authoritative <c>accountId</c> for the caller of
        /// <paramref name="idToken"/>. GETs <c>{baseUrl}/api/entitlement</c>
        /// with the bearer attached and reads the <c>accountId</c> field.
        /// Returns <see langword="null"/> on any failure so callers can fall
        /// back without branching on error type.
        ///
        /// Reads/writes nothing locally — callers cache the result if they
        /// need offline fallback on subsequent sessions.
        /// </summary>
        public static async Task<string> TryFetchAccountIdAsync(string baseUrl, string idToken)
        {
            if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrEmpty(idToken))
                return null;

            try
            {
                var url = baseUrl.TrimEnd('/') + "/api/entitlement";
                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                    ClientInfo.ApplyTo(request);
                    using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                            return null;
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(body))
                            return null;
                        var json = JObject.Parse(body);
                        var accountId = (string)json["accountId"];
                        return string.IsNullOrWhiteSpace(accountId) ? null : accountId;
                    }
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
