namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// One page of conversations.
    /// </summary>
    public class ConversationsCollection
    {
        [JsonProperty("conversations")]
        public List<Conversation> Conversations { get; set; }

        [JsonProperty("_metadata")]
        public CollectionMetadata Metadata { get; set; }
    }

    /// <summary>
    /// One page of messages.
    /// </summary>
    public class MessagesCollection
    {
        [JsonProperty("messages")]
        public List<Message> Messages { get; set; }

        [JsonProperty("_metadata")]
        public CollectionMetadata Metadata { get; set; }
    }

    /// <summary>
    /// Paging data of a page; the backward link leads to the next page.
    /// </summary>
    public class CollectionMetadata
    {
        [JsonProperty("backwardLink")]
        public Uri BackwardLink { get; set; }
    }
}
