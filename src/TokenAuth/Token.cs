/*
 * Data contract for an issued token; the serialized names access_token, token_type, expires_in and
 * scope map the response fields onto its members.
 */
using System;
using System.Runtime.Serialization;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    [DataContract]
    public class Token
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [IgnoreDataMember]
        public TimeSpan ExpiresIn
        {
            get => TimeSpan.FromSeconds(this.expiresIn);
            // The lifetime is stored as whole seconds, rounded down: 90.7 s becomes 90.
            set => this.expiresIn = (int)Math.Floor(value.TotalSeconds);
        }

        [DataMember(Name = "expires_in")]
        private int expiresIn;

        [DataMember(Name = "scope")]
        public string Scope { get; set; }
    }
}
