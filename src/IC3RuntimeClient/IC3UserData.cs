namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient.DataModel;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Various settings and policies allowed for the current user.
    /// </summary>
    public class IC3UserData
    {
        private const string Code = "code";
        private const string Reason = "reason";
        private const string Text = "text";

        /// <summary>
        /// Gets the policies allowed for the user.
        /// </summary>
        [JsonProperty]
        protected Dictionary<string, JObject> Policies { get; }

        /// <summary>
        /// Gets the Skype settings of the tenant the user is belongs to.
        /// </summary>
        [JsonProperty]
        protected Dictionary<string, JObject> Settings { get; }

        /// <summary>
        /// Gets the additional data which comes from the IC3 Batch User data API.
        /// </summary>
        [JsonProperty]
        protected IDictionary<string, JToken> AdditionalData { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IC3UserData"/> class.
        /// </summary>
        /// <param name="userData">The json object which contains user data.</param>
        public IC3UserData(JObject userData)
        {
            if (userData == null)
            {
                throw new ArgumentNullException(nameof(userData));
            }

            // If user does not have any acc, we are not going to have any IC3 user or tenant
            JToken userToken = userData.GetValue("user");
            if (userToken != null)
            {
                // The user token is serialized back to text and deserialized into the typed model;
                // fields not mapped to a property land in AdditionalData.
                IC3RuntimeUser user = JsonConvert.DeserializeObject<IC3RuntimeUser>(userToken.ToString());
                this.Policies = user.Policies;
                // Settings stays null when the tenant is missing.
                this.Settings = user.Tenant?.Settings;
                this.AdditionalData = user.AdditionalData;
            }

            JToken statusValue = userData.GetValue("status");
            if (statusValue != null)
            {
                if (this.AdditionalData == null)
                {
                    this.AdditionalData = new Dictionary<string, JToken>();
                }

                // Dictionary.Add throws if the user object already held a "code", "reason" or
                // "text" field; a missing status field is stored as null.
                this.AdditionalData.Add(Code, statusValue.SelectToken(Code));
                this.AdditionalData.Add(Reason, statusValue.SelectToken(Reason));
                this.AdditionalData.Add(Text, statusValue.SelectToken(Text));
            }
        }

        /// <summary>
        /// Returns a policy setting for the user if exists.
        /// </summary>
        /// <typeparam name="T">The type of the policy settings.</typeparam>
        /// <param name="policyName">The policy name for which we want to get the setting.</param>
        /// <param name="settingName">The setting name of where the value lives.</param>
        /// <param name="policySetting">The policy setting result.</param>
        /// <returns>True if the requested policy setting exists.</returns>
        public bool TryGetPolicySetting<T>(string policyName, string settingName, out T policySetting)
        {
            if (this.Policies != null &&
                this.Policies.TryGetValue(policyName, out JObject userPolicyObject) &&
                userPolicyObject.TryGetValue(settingName, out JToken settingValue))
            {
                // ToObject throws if the stored setting cannot be converted to T.
                policySetting = settingValue.ToObject<T>();
                return true;
            }

            policySetting = default(T);
            return false;
        }

        /// <summary>
        /// Gets the response code from the IC3 batch user data API request.
        /// </summary>
        /// <returns>The response code return by the IC3 batch user data API request.</returns>
        public int GetResponseCode()
        {
            if (this.AdditionalData != null && this.AdditionalData.TryGetValue(Code, out JToken codeValue))
            {
                // A code stored as null, from a status without "code", fails the conversion to
                // int.
                return codeValue.ToObject<int>();
            }

            throw new HttpRequestException("Status wasn't return in this request");
        }

        /// <summary>
        /// Gets the response reason from the IC3 batch user data API request.
        /// </summary>
        /// <returns>The response code reason by the IC3 batch user data API request.</returns>
        public string GetResponseReason()
        {
            if (this.AdditionalData != null && this.AdditionalData.TryGetValue(Reason, out JToken reasonValue))
            {
                return reasonValue.ToObject<string>();
            }

            throw new HttpRequestException("Status wasn't return in this request");
        }
    }
}
