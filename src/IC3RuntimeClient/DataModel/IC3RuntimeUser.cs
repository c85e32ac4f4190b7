namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Represents a user in IC3 runtime service.
    /// </summary>
    public sealed class IC3RuntimeUser
    {
        /// <summary>
        /// Gets or sets the policies allowed for this user.
        /// </summary>
        [JsonProperty("policies")]
        public Dictionary<string, JObject> Policies { get; set; }

        /// <summary>
        /// Gets or sets the tenant object.
        /// </summary>
        [JsonProperty("tenant")]
        public TenantObject Tenant { get; set; }

        /// <summary>
        /// Gets or sets additional data which has not be parsed previously in any of the properties.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }
}
