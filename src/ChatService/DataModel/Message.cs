/*
 * Maps one chat message, with its id, sender, display name, content, types and compose time all as
 * strings. Unmapped fields are collected in AdditionalData.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Message
    {
        /// <summary>
        /// A string id; callers holding a numeric message id compare against its decimal text.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("imdisplayname")]
        public string ImDisplayName { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }

        [JsonProperty("messagetype")]
        public string MessageType { get; set; }

        [JsonProperty("contenttype")]
        public string ContentType { get; set; }

        /// <summary>
        /// Kept as the raw text from the service, with no date parsing.
        /// </summary>
        [JsonProperty("composetime")]
        public string ComposeTime { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
