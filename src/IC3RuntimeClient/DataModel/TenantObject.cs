namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel
{
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// TenantObject of the users tenant settings(also known as Skype settings).
    /// </summary>
    public sealed class TenantObject
    {
        /// <summary>
        /// Gets or sets the Id of this tenant.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the Skype Settings of this tenant.
        /// </summary>
        [JsonProperty("settings")]
        public Dictionary<string, JObject> Settings { get; set; }
    }
}
