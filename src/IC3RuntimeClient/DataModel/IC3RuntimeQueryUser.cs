namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Represents the user required for building query requested for providing setting/policies.
    /// </summary>
    public class IC3RuntimeQueryUser
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IC3RuntimeQueryUser"/> class.
        /// </summary>
        /// <param name="tenantHint">Tenant id of the user.</param>
        /// <param name="mri">MRI of the user.</param>
        public IC3RuntimeQueryUser(Guid tenantHint, string mri)
        {
            // The tenant id goes out under the name "tenantHint".
            this.TenantHint = tenantHint;
            this.Mri = mri;
        }

        /// <summary>
        /// Gets the TenantId of user.
        /// </summary>
        [JsonProperty("tenantHint")]
        private Guid TenantHint { get; }

        /// <summary>
        /// Gets the MRI of the user.
        /// </summary>
        [JsonProperty("mri")]
        private string Mri { get; }
    }
}
