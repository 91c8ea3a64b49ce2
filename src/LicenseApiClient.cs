/*
 * Sends signed JSON POST requests to license and email-auth endpoints, and offers a reachability
 * probe for choosing an error message. Each public endpoint method passes its payload to
 * PostAsync. PostAsync serializes it once, signs that string with ComputeHmac and the current Unix
 * time, sends it, and parses the reply into the expected response type. The one shared state is
 * the HttpClient built in the constructor; all relative endpoint names resolve against its base
 * address, and Dispose releases it. The static probe methods use their own short-lived client and
 * need no instance.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LicenseSystem.Core.Models;

namespace LicenseSystem.Core
{
    /// <summary>
    /// Thin HTTP wrapper around the LicenseSystem v3 API.
    ///
    /// Every request is signed with an HMAC-SHA256 header:
    ///   X-Api-Key:   {apiKey}
    ///   X-Timestamp: {unix timestamp}
    ///   X-Signature: HMAC-SHA256("{apiKey}.{timestamp}.{body}", secretKey)  →  hex, lowercase
    /// </summary>
    internal class LicenseApiClient : IDisposable
    {
        private readonly HttpClient _http;
        private const int TimeoutSeconds = 15;

        // API credentials are embedded directly in the SDK so installed apps can
        // sign requests without reading external config files.
        private const string EmbeddedApiKey    = "YOUR_API_KEY";
        private const string EmbeddedSecretKey = "YOUR_SECRET_KEY";

        public string BaseAddress { get; }

        public LicenseApiClient(string domain)
        {
            var normalized = domain.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? domain.TrimEnd('/')
                : "https://" + domain.TrimEnd('/');

            BaseAddress = normalized;

            // The trailing slash on the base address matters: "validate" then resolves to
            // .../api/v3/license/validate, whereas without it the "license" segment would be
            // replaced.
            _http = new HttpClient
            {
                BaseAddress = new Uri(normalized + "/api/v3/license/")
            };
            _http.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
            _http.DefaultRequestHeaders.Accept.Add(
                new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        // ── License endpoints ───────────────────────────────────────────────

        public async Task<AuthenticateResponse> AuthenticateAsync(object request)
            => await PostAsync<AuthenticateResponse>("authenticate", request);

        public async Task<ValidateResponse> ValidateAsync(object request)
            => await PostAsync<ValidateResponse>("validate", request);

        public async Task<CheckVersionResponse> CheckVersionAsync(object request)
            => await PostAsync<CheckVersionResponse>("check-version", request);

        public async Task<ValidateResponse> HeartbeatAsync(object request)
            => await PostAsync<ValidateResponse>("heartbeat", request);

        // ── Email auth endpoints ─────────────────────────────────────────────

        public async Task<EmailAuthResponse> EmailAuthenticateAsync(object request)
            => await PostAsync<EmailAuthResponse>("email-authenticate", request);

        public async Task<EmailAuthResponse> EmailSelectAsync(object request)
            => await PostAsync<EmailAuthResponse>("email-select", request);

        public async Task<ValidateResponse> EmailValidateAsync(object request)
            => await PostAsync<ValidateResponse>("email-validate", request);

        public async Task<ValidateResponse> EmailHeartbeatAsync(object request)
            => await PostAsync<ValidateResponse>("email-heartbeat", request);

        public async Task<CheckVersionResponse> EmailCheckVersionAsync(object request)
            => await PostAsync<CheckVersionResponse>("email-check-version", request);

        // ── Core HTTP helper ────────────────────────────────────────────────

        private async Task<T> PostAsync<T>(string endpoint, object payload) where T : class
        {
            // The payload is serialized once, and that same string is both signed and sent, so the
            // signature covers exactly the bytes the server receives.
            string json      = Serialize(payload);
            // Seconds since the Unix epoch, taken fresh for each request and sent in X-Timestamp
            // alongside the signature.
            long   timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string signature = ComputeHmac(EmbeddedApiKey, timestamp, json);

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = content };
            try
            {
                request.Headers.Add("X-Api-Key",   EmbeddedApiKey);
                request.Headers.Add("X-Timestamp", timestamp.ToString());
                request.Headers.Add("X-Signature", signature);

                // The body is parsed whatever the HTTP status, so an error reply that does not fit
                // T yields null rather than an exception. Timeouts and network failures still
                // throw from SendAsync.
                var response = await _http.SendAsync(request).ConfigureAwait(false);
                string body  = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return Deserialize<T>(body);
            }
            finally { request.Dispose(); }
        }

        /// <summary>
        /// Computes the v3 request signature:
        /// HMAC-SHA256( apiKey + "." + timestamp + "." + jsonBody, secretKey ) → lowercase hex
        /// </summary>
        private static string ComputeHmac(string apiKey, long timestamp, string body)
        {
            // For key "k", timestamp 1700000000 and body "{}", the signed message is
            // "k.1700000000.{}". The HMAC key bytes come from the embedded secret, not from the
            // apiKey argument.
            string message = apiKey + "." + timestamp + "." + body;
            byte[] keyBytes  = Encoding.UTF8.GetBytes(EmbeddedSecretKey);
            byte[] msgBytes  = Encoding.UTF8.GetBytes(message);
            using var hmac = new HMACSHA256(keyBytes);
            byte[] hash = hmac.ComputeHash(msgBytes);
            // BitConverter yields "AB-CD-..."; removing the dashes and lowercasing gives 64 hex
            // characters for the 32-byte hash.
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        private static string Serialize(object obj) => Net48Json.Serialize(obj);

        private static T Deserialize<T>(string json) where T : class
        {
            // Any parse failure is swallowed and returns null, so callers must treat null as an
            // unusable response.
            try   { return Net48Json.Deserialize<T>(json); }
            catch { return null; }
        }

        // A setting, so a test can point the probe at this machine instead of the internet.
        internal static string ProbeUrl = "https://www.google.com/generate_204";

        /// <summary>
        /// Quick reachability check before concluding a server-down scenario.
        /// </summary>
        public static async Task<bool> IsInternetAvailableAsync()
        {
            try
            {
                // Any response at all counts as connected, whatever its status; only an exception,
                // including the five-second timeout, reports offline.
                using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
                using var response = await probe.GetAsync(ProbeUrl).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static async Task<string> GetConnectionErrorMessageAsync()
        {
            bool connected = await IsInternetAvailableAsync().ConfigureAwait(false);
            // If the internet is reachable but the request failed, the license server is read as
            // being down.
            return connected
                ? "The server is currently under maintenance. Please try again later."
                : "No internet connection. Please check your network and try again.";
        }

        public static string GetConnectionErrorMessage()
        {
            // Task.Run moves the async work onto the thread pool, so blocking with GetResult does
            // not wait on a captured synchronization context. The call blocks for up to the probe
            // timeout.
            return Task.Run(() => GetConnectionErrorMessageAsync()).GetAwaiter().GetResult();
        }

        public void Dispose() => _http.Dispose();
    }
}
