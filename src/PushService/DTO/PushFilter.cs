    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
    {
        using System.Diagnostics.CodeAnalysis;
        using System.Runtime.Serialization;

        /// <summary>
        /// Push filtering model, filter by attribute match is supported.
        /// </summary>
        [DataContract]
        public class PushFilter
        {
            /// <summary>
            /// Gets or sets attribute key.
            /// </summary>
            [DataMember(Name = "key")]
            public string Key { get; set; }

            /// <summary>
            /// Gets or sets attribute value.
            /// </summary>
            [DataMember(Name = "value")]
            public string[] Value { get; set; }
        }
    }
