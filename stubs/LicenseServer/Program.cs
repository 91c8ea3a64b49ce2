// Stand-in for the licence server, which can't be had here. It checks each request's signature
// as LicenseApiClient signs it, then always refuses: no key, setting or input makes it accept.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LicenseSystem.Core.Stubs
{
    public static class LicenseServer
    {
        // The SDK's embedded placeholder secret, so requests it signs verify here.
        private const string SecretKey           = "YOUR_SECRET_KEY";
        private const int    MaxClockSkewSeconds = 300;

        public static void Main(string[] args)
        {
            string prefix = "http://127.0.0.1:" + (args.Length > 0 ? args[0] : "5055") + "/";
            Start(prefix);
            Console.WriteLine("Licence-server stand-in listening on " + prefix);
            // Started with & it has no console input, so it sleeps instead of reading a line.
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on the prefix until the returned listener is closed.</summary>
        public static HttpListener Start(string prefix)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try   { context = listener.GetContext(); }
                    catch { return; }   // the listener was closed
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        // ── Requests ────────────────────────────────────────────────────────

        private static void Answer(HttpListenerContext context)
        {
            string path     = context.Request.Url.AbsolutePath;
            string endpoint = path.Substring(path.LastIndexOf('/') + 1);
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            int    status;
            string reply;
            if (!path.StartsWith("/api/v3/license/", StringComparison.Ordinal))
            {
                status = 404;
                reply  = "Not found";
            }
            else
            {
                bool signed = IsSigned(context.Request, body);
                status = signed ? 403 : 401;
                reply  = new JavaScriptSerializer().Serialize(new
                {
                    success = false,
                    message = endpoint + (signed ? ": license refused" : ": invalid signature")
                });
            }

            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode  = status;
            context.Response.ContentType = status == 404 ? "text/plain" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // HMAC-SHA256("{X-Api-Key}.{X-Timestamp}.{body}", secret) as lowercase hex, and a
        // timestamp near now, so an old signature can't be replayed.
        private static bool IsSigned(HttpListenerRequest request, string body)
        {
            string apiKey    = request.Headers["X-Api-Key"];
            string timestamp = request.Headers["X-Timestamp"];
            if (!long.TryParse(timestamp, out long seconds)
                || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > MaxClockSkewSeconds)
                return false;

            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SecretKey));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(apiKey + "." + timestamp + "." + body));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant() == request.Headers["X-Signature"];
        }
    }
}
