namespace DorriRa.Models
{
    /// <summary>
    /// Status and error text of an API answer; HttpRequestsHelpers fills it for a 400.
    /// </summary>
    public class BaseApiResponseModel
    {
        public int statusCode { get; set; }

        public string error { get; set; }
    }
}
