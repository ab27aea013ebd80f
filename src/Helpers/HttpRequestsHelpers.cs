/*
 * Sends GET and POST requests, each with a new HttpClient and a ten-second timeout, and turns the
 * responses into typed objects with Json.NET. GetFotaFwsInfo chains GetRequest into
 * ParseHttpResponse to read a list of firmware entries. Both send methods return null instead of
 * throwing when a request fails, and ParseHttpResponse returns null for a null response, so
 * callers only need to null-check the final result.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using DorriRa.Models;

namespace DorriRa.Helpers
{
    public class HttpRequestsHelpers
    {
        /// <summary>
        /// Returns null when the request fails, when the status is neither 200 nor 400, or when the
        /// body is empty or cannot be read as a list of entries.
        /// </summary>
        public async Task<List<FotaInfoModel>> GetFotaFwsInfo(string FotaFwUpdateJsonUrl)
        {
            var httpResponse = await GetRequest(FotaFwUpdateJsonUrl);
            return await this.ParseHttpResponse<List<FotaInfoModel>>(httpResponse);
        }

        /// <summary>
        /// Every request carries a body: a null payload becomes an empty string. Any exception,
        /// such as a bad URL, a timeout or a network error, is caught and null is returned.
        /// </summary>
        public async Task<HttpResponseMessage> PostRequest(string url, string jsonPayload = null)
        {
            HttpResponseMessage response = null;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, url);
                    request.Headers.Accept.TryParseAdd("application/json");
                    if (jsonPayload != null)
                    {
                        request.Content = new StringContent(jsonPayload);
                    }
                    else
                    {
                        request.Content = new StringContent(string.Empty);
                    }
                    // Replaces the text/plain type that StringContent sets by default, in both
                    // branches.
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                    // The timeout must be set before the first send. A request that runs past ten
                    // seconds throws, and the method returns null.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The default completion option buffers the whole body, so ParseHttpResponse
                    // can still read it after the client is disposed.
                    response = await client.SendAsync(request);
                }
            }
            catch (Exception e)
            {

            }
            return response;
        }

        /// <summary>
        /// Works like PostRequest but sends no headers or body, and also returns null on any
        /// exception.
        /// </summary>
        public async Task<HttpResponseMessage> GetRequest(string url)
        {
            HttpResponseMessage response = null;
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, url);

                    client.Timeout = TimeSpan.FromSeconds(10);
                    response = await client.SendAsync(request);
                }
                    
            }
            catch (Exception e)
            {

            }

            return response;
        }

        /// <summary>
        /// Maps the status to a result. A 200 deserializes the body into T, and a 400 builds T from
        /// the status and the body. Every other status, including 401 and 403, and a null response,
        /// falls through to return null.
        /// </summary>
        public async Task<T> ParseHttpResponse<T>(HttpResponseMessage httpResponse) where T : class
        {
            if (httpResponse?.StatusCode == HttpStatusCode.OK)
            {
                var content = await httpResponse.Content.ReadAsStringAsync();
                // An empty body on a 200 yields null rather than a default T.
                if (content != null && content != string.Empty)
                {
                    try
                    {
                        return JsonConvert.DeserializeObject<T>(content);
                    }
                    catch (Exception e)
                    {
                        // When the body cannot be read as T and T's lowercased type name contains
                        // "list" (List`1 becomes list`1), the body is tried as an error object
                        // instead. A failure here is ignored, and the method falls through to
                        // return null.
                        if (typeof(T).ToString().ToLower().Contains("list"))
                        {
                            try
                            {
                                // A missing error field throws here, and the catch below absorbs
                                // it.
                                if (JsonConvert.DeserializeObject<BaseApiResponseModel>(content).error.ToUpper()
                                    .Contains("AUTHINVALID"))
                                {
                                    return null;
                                }
                            }
                            catch (Exception ex)
                            {
                                //Nothing to do
                            }
                        }
                    }
                }
            }
            else if (httpResponse?.StatusCode == HttpStatusCode.Unauthorized ||
                httpResponse?.StatusCode == HttpStatusCode.Forbidden)
            {

            }
            else if (httpResponse?.StatusCode == HttpStatusCode.BadRequest)
            {
                // For 400, the status and raw body are wrapped and round-tripped through JSON so T
                // can be filled from them; if T lacks matching fields the result has defaults, and
                // if T cannot be read from an object (a list) the result is null.
                BaseApiResponseModel baseRes = new BaseApiResponseModel();
                // Always 400 in this branch.
                baseRes.statusCode = (int)httpResponse.StatusCode;
                var content = await httpResponse.Content.ReadAsStringAsync();
                if (content != null && content != string.Empty)
                {
                    // An empty body leaves error unset.
                    baseRes.error = content;
                }
                try
                {
                    return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(baseRes));
                }
                catch (Exception e)
                {
                }
            }

            // Reached for null responses, statuses other than 200 and 400, empty bodies and failed
            // deserialization.
            return null;

        }
    }
}
