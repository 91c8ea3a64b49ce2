using System;
using System.Net;
using System.Threading.Tasks;
using LicenseSystem.Core.Models;
using LicenseSystem.Core.Stubs;
using Xunit;

namespace LicenseSystem.Core.Tests
{
    /// <summary>
    /// Each test gets its own licence-server stand-in on a loopback port, closed after it.
    /// </summary>
    public class LicenseApiClientTests : IDisposable
    {
        private const string ServerAddress = "http://127.0.0.1:5056/";

        private readonly HttpListener _server = LicenseServer.Start(ServerAddress);

        public void Dispose() => _server.Close();

        // The server names the endpoint it was reached on, and it refuses only what is signed
        // right, so each reply shows that the name, the signature and the JSON all held.
        [Fact]
        public async Task EveryEndpointIsSignedAndReachesItsOwnPath()
        {
            using var client = new LicenseApiClient(ServerAddress);
            var byKey   = new { license_key = "KEY-1234", hwid = "test-machine" };
            var byEmail = new { email = "user@example.com", hwid = "test-machine" };

            var replies = new (string Endpoint, ApiResponse Reply)[]
            {
                ("authenticate",        await client.AuthenticateAsync(byKey)),
                ("validate",            await client.ValidateAsync(byKey)),
                ("heartbeat",           await client.HeartbeatAsync(byKey)),
                ("check-version",       await client.CheckVersionAsync(byKey)),
                ("email-authenticate",  await client.EmailAuthenticateAsync(byEmail)),
                ("email-select",        await client.EmailSelectAsync(byEmail)),
                ("email-validate",      await client.EmailValidateAsync(byEmail)),
                ("email-heartbeat",     await client.EmailHeartbeatAsync(byEmail)),
                ("email-check-version", await client.EmailCheckVersionAsync(byEmail)),
            };

            foreach (var (endpoint, reply) in replies)
            {
                Assert.False(reply.Success);
                Assert.Equal(endpoint + ": license refused", reply.Message);
            }
        }

        // A wrong path gets the server's plain-text 404, which is no JSON: no usable response.
        [Fact]
        public async Task ReplyThatIsNotJsonBecomesNull()
        {
            using var client = new LicenseApiClient(ServerAddress + "wrong");

            Assert.Null(await client.ValidateAsync(new { license_key = "KEY-1234" }));
        }

        // Any reply from the probe address means the network is up, so the server is to blame;
        // no reply at all means no internet. One test, since ProbeUrl is static state.
        [Fact]
        public async Task ConnectionErrorMessageTellsServerDownFromNoInternet()
        {
            string defaultProbe = LicenseApiClient.ProbeUrl;
            try
            {
                LicenseApiClient.ProbeUrl = ServerAddress;
                Assert.Equal("The server is currently under maintenance. Please try again later.",
                    LicenseApiClient.GetConnectionErrorMessage());

                LicenseApiClient.ProbeUrl = "http://127.0.0.1:5057/";   // nothing listens here
                Assert.Equal("No internet connection. Please check your network and try again.",
                    await LicenseApiClient.GetConnectionErrorMessageAsync());
            }
            finally { LicenseApiClient.ProbeUrl = defaultProbe; }
        }
    }
}
