/*
 * One firmware entry from the update JSON, holding its file path and version.
 */
using Newtonsoft.Json;

namespace DorriRa.Models
{
    public class FotaInfoModel
    {
        [JsonProperty("fwName")]
        public string FwName { get; set; }

        [JsonProperty("fwVersion")]
        public string FwVersion { get; set; }

    }
}
