/*
 * Runs each licence endpoint of LicenseApiClient once, in the array's order, against the domain
 * given as the first argument, and prints one line per reply. Each call is held as a lambda, so
 * its request goes out only when the loop reaches it. A failed connection ends the run with a
 * diagnosis of the cause.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using LicenseSystem.Core.Models;

namespace LicenseSystem.Core.Example
{
    /// <summary>
    /// The host application's part: calls every endpoint once and prints what each reply says.
    /// Arguments: domain, licence key, e-mail.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// args needs at least three entries; fewer throws IndexOutOfRangeException before any
        /// request is sent.
        /// </summary>
        private static async Task Main(string[] args)
        {
            // The locals' names become the request's JSON keys.
            string license_key = args[1], email = args[2], hwid = Environment.MachineName;
            // The client is disposed when Main returns, including the early return after a failed
            // connection.
            using var client = new LicenseApiClient(args[0]);

            // Only email-select sends both the e-mail and the licence key, and check-version sends
            // a fixed version string.
            var calls = new (string Endpoint, Func<Task<ApiResponse>> Call)[]
            {
                ("authenticate",        async () => await client.AuthenticateAsync(new { license_key, hwid })),
                ("validate",            async () => await client.ValidateAsync(new { license_key, hwid })),
                ("heartbeat",           async () => await client.HeartbeatAsync(new { license_key, hwid })),
                ("check-version",       async () => await client.CheckVersionAsync(new { license_key, hwid, version = "1.0.0" })),
                ("email-authenticate",  async () => await client.EmailAuthenticateAsync(new { email, hwid })),
                ("email-select",        async () => await client.EmailSelectAsync(new { email, hwid, license_key })),
                ("email-validate",      async () => await client.EmailValidateAsync(new { email, hwid })),
                ("email-heartbeat",     async () => await client.EmailHeartbeatAsync(new { email, hwid })),
                ("email-check-version", async () => await client.EmailCheckVersionAsync(new { email, hwid })),
            };

            foreach (var (endpoint, call) in calls)
            {
                ApiResponse reply;
                try
                {
                    reply = await call();
                }
                catch (HttpRequestException)
                {
                    // No reply at all: tell the user whether the server or their network is down.
                    Console.WriteLine(LicenseApiClient.GetConnectionErrorMessage());
                    // Returning skips every endpoint after the first one that could not connect.
                    return;
                }

                // A null reply means the body was not JSON, as with the server's plain-text 404.
                Console.WriteLine(reply == null
                    ? endpoint + ": no usable response"
                    : endpoint + (reply.Success ? ": accepted - " : ": refused - ") + reply.Message);
            }
        }
    }
}
