/*
 * Holds the display name read from the "displayname" field of a profile service JSON reply.
 */
using Newtonsoft.Json;

namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeProfileService
{
    public class DisplayNameResponse
    {
        [JsonProperty("displayname")]
        public string DisplayName { get; set; }
    }
}
