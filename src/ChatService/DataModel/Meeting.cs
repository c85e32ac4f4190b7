namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A message that carries meeting details in its properties.
    /// </summary>
    public class MeetingMessage
    {
        [JsonProperty("properties")]
        public MeetingMessageProperties MeetingMessageProperties { get; set; }
    }

    public class MeetingMessageProperties
    {
        /// <summary>
        /// The meeting details as JSON text.
        /// </summary>
        [JsonProperty("meeting")]
        public string MeetingJson { get; set; }
    }

    /// <summary>
    /// Meeting details; every field is kept in AdditionalData.
    /// </summary>
    public class Meeting
    {
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
