using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelmeLor
{
    /// <summary>
    /// JSON fetching with disk cache and retry logic.
    /// </summary>
    public class AJson
    {
        // Disk cache: successful responses are cached for 30 days, keyed by a hash of
        // the request URI. The cache is read first; on a miss we fall back to a live
        // fetch; if THAT fails, null => empty dataset.
        // Cache lives in %LOCALAPPDATA%\Aalter\FetchCache\<sha1(uri)>.json.
        private const int CacheTtlDays = 30;

        private static string GetCachePathForUri(string uri)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorsaro", "FetchCache");
                Directory.CreateDirectory(dir);
                using (var sha = SHA1.Create())
                {
                    var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(uri));
                    var hex = BitConverter.ToString(hash).Replace("-", string.Empty);
                    return Path.Combine(dir, hex + ".json");
                }
            }
            catch
            {
                return null;
            }
        }

        private static string TryReadCache(string uri)
        {
            try
            {
                var path = GetCachePathForUri(uri);
                if (path == null || !File.Exists(path)) return null;
                var age = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
                if (age.TotalDays > CacheTtlDays) return null;
                return File.ReadAllText(path);
            }
            catch { return null; }
        }

        private static void TryWriteCache(string uri, string jsonString)
        {
            try
            {
                var path = GetCachePathForUri(uri);
                if (path != null) File.WriteAllText(path, jsonString);
            }
            catch { /* disk race — ignore */ }
        }

        private static void TryDeleteCache(string uri)
        {
            // Called when a cached file fails to parse — don't let a single corrupt
            // write poison the cache forever. Next call falls through to a live fetch.
            try
            {
                var path = GetCachePathForUri(uri);
                if (path != null && File.Exists(path)) File.Delete(path);
            }
            catch { /* disk race — ignore */ }
        }

        private static JObject TryParse(string jsonString)
        {
            try
            {
                return JObject.Parse(jsonString);
            }
            catch (JsonReaderException jex)
            {
                Rhino.RhinoApp.WriteLine("TelmeLor: " + jex.Message);
                return null;
            }
        }

        // True when the backend output is safe to persist. A `remark` string marks a
        // degraded/error response, so caching it would replay the failure for the
        // whole TTL.
        private static bool IsCacheable(JObject obj)
        {
            return obj != null && obj["remark"] == null;
        }

        // Fetch with backoff retries when a request returns no data. Up to 3 attempts;
        // waits 1s, 2s, 4s after each empty attempt.
        private static string FetchWithRetry(string uri)
        {
            string jsonString = null;
            int delayMs = 1000;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                jsonString = aHttp.Get(uri);
                if (!string.IsNullOrEmpty(jsonString)) break;
                Rhino.RhinoApp.WriteLine($"TelmeLor: fetch attempt {attempt + 1} returned no data — retrying in {delayMs} ms");
                Thread.Sleep(delayMs);
                delayMs *= 2;
            }
            return jsonString;
        }

        /// <summary>
        /// Synchronous fetch with cache fallback and retry logic.
        /// Prefer FromURLAsync for anything latency-sensitive.
        /// </summary>
        public static JObject FromURL(string uri)
        {
            // 1. Try cache first — free, fast, works offline.
            var cachedString = TryReadCache(uri);
            if (!string.IsNullOrEmpty(cachedString))
            {
                var cachedObj = TryParse(cachedString);
                if (cachedObj != null) return cachedObj;
                // Corrupt cache — drop it so a fresh fetch can overwrite.
                TryDeleteCache(uri);
            }

            // 2. Live fetch with retry on transient failures.
            var jsonString = FetchWithRetry(uri);
            if (string.IsNullOrEmpty(jsonString)) return null; // downstream falls back to empty dataset

            var jsonData = TryParse(jsonString);
            if (IsCacheable(jsonData)) TryWriteCache(uri, jsonString);
            return jsonData;
        }

        /// <summary>
        /// Async fetch — use this from anywhere a UI thread matters.
        /// Keeps Rhino responsive while round-trips complete.
        /// </summary>
        public static async Task<JObject> FromURLAsync(string uri)
        {
            var cachedString = TryReadCache(uri);
            if (!string.IsNullOrEmpty(cachedString))
            {
                var cachedObj = TryParse(cachedString);
                if (cachedObj != null) return cachedObj;
                TryDeleteCache(uri);
            }

            var jsonString = await aHttp.GetAsync(uri);
            if (string.IsNullOrEmpty(jsonString)) return null;

            var jsonData = TryParse(jsonString);
            if (IsCacheable(jsonData)) TryWriteCache(uri, jsonString);
            return jsonData;
        }

        /// <summary>
        /// Serialized JSON data to file.
        /// </summary>
        public static void SaveJsonToFile(dynamic jsonData, string filePath)
        {
            try
            {
                string jsonString = JsonConvert.SerializeObject(jsonData, Formatting.Indented);
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("TelmeLor: Error saving JSON to file: " + ex.Message);
            }
        }
    }
}
