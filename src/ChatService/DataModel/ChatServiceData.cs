/*
 * Defines the JSON body of a message that is sent or updated, mapping each property to a lowercase
 * wire name. All values are plain strings or string lists, so compose time and types must already
 * be in their final text form.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Body of a sent or updated message.
    /// </summary>
    internal class ChatServiceData
    {
        [JsonProperty("amsreferences")]
        public IEnumerable<string> AmsReferences { get; set; }

        [JsonProperty("clientmessageid")]
        public string ClientMessageId { get; set; }

        [JsonProperty("messagetype")]
        public string MessageType { get; set; }

        [JsonProperty("contenttype")]
        public string ContentType { get; set; }

        [JsonProperty("composetime")]
        public string ComposeTime { get; set; }

        [JsonProperty("content")]
        public string Content { get; set; }
    }
}
