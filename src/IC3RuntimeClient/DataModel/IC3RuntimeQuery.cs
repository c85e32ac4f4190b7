namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Class representing the POST request body for runtime API.
    /// </summary>
    public class IC3RuntimeQuery
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IC3RuntimeQuery"/> class.
        /// </summary>
        /// <param name="userMri">Mri of user we will query for.</param>
        /// <param name="tenantId">TenantId of the user.</param>
        /// <param name="queryFields">Settings/Policies we want to query for.</param>
        public IC3RuntimeQuery(string userMri, Guid tenantId, IEnumerable<string> queryFields)
        {
            // Kept as given; the sequence is enumerated only when the query is serialized.
            this.QueryFields = queryFields;
            // Always exactly one user, which is why the client expects a single element in the
            // response.
            this.Users = new[] { new IC3RuntimeQueryUser(tenantId, userMri) };
        }

        /// <summary>
        /// Gets the user settings/policies.
        /// </summary>
        [JsonProperty("queryFields")]
        private IEnumerable<string> QueryFields { get; }

        /// <summary>
        /// Gets the users.
        /// </summary>
        [JsonProperty("ids")]
        private IEnumerable<IC3RuntimeQueryUser> Users { get; }
    }
}
