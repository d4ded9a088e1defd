/*
 * Two GET paths return a response body as a string, or null on the errors they catch, logging each
 * one to the Rhino command line. GetAsync sends through one shared HttpClient with a 30-second
 * timeout. Get builds a fresh HttpWebRequest. Both send the same User-Agent, a JSON Accept header
 * and the version header from ClientInfo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace TelmeLor
{
    /// <summary>
    /// Async HTTP client using a single shared HttpClient instance.
    /// Reusing one HttpClient avoids socket exhaustion under concurrent load.
    /// </summary>
    public class aHttp
    {
        // Single shared HttpClient for all async requests in this plugin.
        private static readonly HttpClient _httpClient = CreateClient();

        private const string UserAgent = "TelmeLor/0.3.7 (+contact: support@plugin.example)";

        private static HttpClient CreateClient()
        {
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
            return client;
        }

        /// <summary>
        /// Asynchronously GET a URI. Returns null on error.
        /// </summary>
        public static async Task<string> GetAsync(string uri)
        {
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    // The header is added per request, not to the shared client, so a later change
                    // to ClientInfo.PluginVersionHeaderValue takes effect on the next call.
                    ClientInfo.ApplyTo(request);
                    using (var response = await _httpClient.SendAsync(request))
                    {
                        // A non-2xx status throws HttpRequestException here, and the handler below
                        // turns it into null.
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                Rhino.RhinoApp.WriteLine("TelmeLor: HTTP Error: " + ex.Message);
                return null;
            }
            catch (TaskCanceledException)
            {
                // The 30-second client timeout ends up here. Only these two exception types become
                // null, and any other exception reaches the caller.
                Rhino.RhinoApp.WriteLine("TelmeLor: HTTP request timed out");
                return null;
            }
        }

        /// <summary>
        /// Synchronous GET — kept for backwards compatibility.
        /// Prefer GetAsync to avoid blocking Rhino's UI thread.
        /// </summary>
        public static string Get(string uri)
        {
            // This call sits outside the try, so a malformed URI throws to the caller instead of
            // returning null.
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Only this path decompresses gzip and deflate itself, because the shared HttpClient
            // is built without a decompressing handler.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            request.UserAgent = UserAgent;
            request.Accept = "application/json";
            var pluginVersionHeader = ClientInfo.PluginVersionHeaderValue;
            if (!string.IsNullOrEmpty(pluginVersionHeader))
                request.Headers[ClientInfo.HeaderName] = pluginVersionHeader;

            string jsonString;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream))
                {
                    jsonString = reader.ReadToEnd();
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException on network failures and error statuses. A
                // successful empty body returns an empty string rather than null, and
                // AJson.FetchWithRetry treats both the same way.
                Rhino.RhinoApp.WriteLine("TelmeLor: " + ex.Message);
                return null;
            }
            return jsonString;
        }
    }
}
