/*
 * Tests of how HttpRequestsHelpers turns responses into models and sends JSON posts. Parsing tests
 * pass built responses directly; post tests serve one request from an HttpListener on a free
 * loopback port, or aim at a port nothing listens on.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using DorriRa.Helpers;
using DorriRa.Models;
using Xunit;

namespace DorriRa.Tests
{
    public class HttpRequestsHelpersTests
    {
        private readonly HttpRequestsHelpers helper = new HttpRequestsHelpers();

        private static HttpResponseMessage Response(HttpStatusCode status, string body)
        {
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }

        [Fact]
        public async Task ParseHttpResponse_BadRequest_WrapsStatusAndBody()
        {
            // The plain-text body of a 400 comes back verbatim in error, beside the numeric
            // status.
            var result = await helper.ParseHttpResponse<BaseApiResponseModel>(Response(HttpStatusCode.BadRequest, "code unknown"));

            Assert.Equal(400, result.statusCode);
            Assert.Equal("code unknown", result.error);
        }

        [Fact]
        public async Task ParseHttpResponse_RefusedOrMissingResponse_GivesNull()
        {
            Assert.Null(await helper.ParseHttpResponse<BaseApiResponseModel>(Response(HttpStatusCode.Unauthorized, "{\"error\":\"x\"}")));
            Assert.Null(await helper.ParseHttpResponse<BaseApiResponseModel>(Response(HttpStatusCode.Forbidden, "{\"error\":\"x\"}")));
            Assert.Null(await helper.ParseHttpResponse<BaseApiResponseModel>(null));
        }

        [Fact]
        public async Task ParseHttpResponse_OkBodyThatDoesNotParse_GivesNull()
        {
            // The body is a JSON object while a list is asked for, so the result is null rather
            // than an exception.
            Assert.Null(await helper.ParseHttpResponse<List<FotaInfoModel>>(Response(HttpStatusCode.OK, "{\"error\":\"AuthInvalid\"}")));
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the probe is stopped so that port is open
            // again for the caller to bind or connect to.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public async Task PostRequest_SendsJsonBodyAndReturnsTheResponse()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // The post is started but not awaited, so the listener can accept its request;
                // awaiting it here would hang waiting for a response nobody sends.
                Task<HttpResponseMessage> post = helper.PostRequest(url, "{\"code\":\"A1\"}");

                HttpListenerContext context = await listener.GetContextAsync();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string contentType = context.Request.ContentType;
                context.Response.StatusCode = 202;
                context.Response.Close();

                Assert.Equal("{\"code\":\"A1\"}", body);
                Assert.Equal("application/json", contentType);
                Assert.Equal(HttpStatusCode.Accepted, (await post).StatusCode);
            }
        }

        [Fact]
        public async Task PostRequest_NothingListening_GivesNull()
        {
            // The probed port was released and left unbound, so the connection fails and
            // PostRequest gives null instead of throwing.
            Assert.Null(await helper.PostRequest("http://127.0.0.1:" + FreePort() + "/", "{}"));
        }
    }
}
