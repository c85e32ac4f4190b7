/*
 * Maps a chat thread and its member list, each member having an id, role, user link and display
 * name, all kept as raw strings. Thread fields without a property of their own are collected in
 * AdditionalData.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// A chat thread with its members.
    /// </summary>
    public class Group
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("members")]
        public List<GroupMember> Members { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class GroupMember
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        /// <summary>
        /// A link kept as text, not parsed into a Uri.
        /// </summary>
        [JsonProperty("userLink")]
        public string UserLink { get; set; }

        [JsonProperty("friendlyName")]
        public string FriendlyName { get; set; }
    }
}
