/*
 * Maps one conversation: its id and a link to its messages as strings. Every other JSON field
 * lands in AdditionalData, so unmapped fields are not lost.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Conversation
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Link to the conversation's messages.
        /// </summary>
        [JsonProperty("messages")]
        public string Messages { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
