using System.Collections.Generic;
using System.Net;
using System.Net.Http;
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
            Assert.Null(await helper.ParseHttpResponse<List<FotaInfoModel>>(Response(HttpStatusCode.OK, "{\"error\":\"AuthInvalid\"}")));
        }
    }
}
