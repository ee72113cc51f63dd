/*
 * Points LicenseVerifier at a local HttpListener by setting its static VerifyUrl. A 404 error body
 * and a refunded 200 purchase must both give Invalid, while a 500 or a port with no listener must
 * give NetworkError.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ElroVan.Tests {
    /// <summary>
    /// Each test points LicenseVerifier at a server of its own on 127.0.0.1 that refuses, as the licence server does.
    /// </summary>
    public class LicenseVerifierTests {
        static int FreePort() {
            // Port 0 lets the system pick a free loopback port, which is freed again for the test
            // to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Theory]
        [InlineData(404, "{\"success\":false,\"message\":\"That license does not exist for the provided product.\"}", "", LicenseVerifier.Result.Invalid)]
        [InlineData(200, "{\"success\":true,\"purchase\":{\"refunded\":true,\"chargebacked\":false}}", "ABC-123", LicenseVerifier.Result.Invalid)]
        [InlineData(500, "", "ABC-123", LicenseVerifier.Result.NetworkError)]
        public async Task RefusingServerAnswersGiveInvalidOrNetworkError(int status, string body, string key, LicenseVerifier.Result expected) {
            string url = $"http://127.0.0.1:{FreePort()}/";
            using var server = new HttpListener();
            server.Prefixes.Add(url);
            server.Start();
            // The server answers a single request with the given status and body.
            var answer = Task.Run(async () => {
                var ctx = await server.GetContextAsync();
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            });
            LicenseVerifier.VerifyUrl = url;
            Assert.Equal(expected, await LicenseVerifier.VerifyAsync("product", key));
            // Awaiting the server task surfaces any failure on its side.
            await answer;
        }

        [Fact]
        public async Task NoServerGivesNetworkError() {
            // Nothing listens on this port, so the connection is refused.
            LicenseVerifier.VerifyUrl = $"http://127.0.0.1:{FreePort()}/";
            Assert.Equal(LicenseVerifier.Result.NetworkError, await LicenseVerifier.VerifyAsync("product", "ABC-123"));
        }
    }
}
