/*
 * One entry of the error_report array in an export reply; JsonProperty maps the snake_case keys,
 * and ExportToStreamResponse groups the entries by Operation.
 */
using Newtonsoft.Json;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class ExportToStreamErrorReport
    {
        [JsonProperty(PropertyName = "operation")]
        public string Operation { get; set; }

        [JsonProperty(PropertyName = "error_http_status")]
        public string ErrorHttpStatus { get; set; }

        [JsonProperty(PropertyName = "error_code")]
        public string ErrorCode { get; set; }

        [JsonProperty(PropertyName = "role")]
        public string Role { get; set; }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }
    }
}
