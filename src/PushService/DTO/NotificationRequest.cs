/*
 * Body of a push notification request, serialized under its DataContract names; members marked
 * EmitDefaultValue = false are left out while they hold their default value.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
{
    [ExcludeFromCodeCoverage]
    [DataContract]
    internal class NotificationRequest
    {
        [DataMember(Name = "eventId")]
        public uint EventId { get; set; }

        [DataMember(Name = "skypeId")]
        public string SkypeId { get; set; }

        [DataMember(Name = "filter", IsRequired = false, EmitDefaultValue = false)]
        public PushFilters Filters { get; set; }

        [DataMember(Name = "parameters", IsRequired = false, EmitDefaultValue = false)]
        public PushParameters Parameters { get; set; }

        [DataMember(Name = "GENERIC")]
        public string Generic { get; set; }

        [DataMember(Name = "SPECIFIC", IsRequired = false, EmitDefaultValue = false)]
        public Dictionary<string, string> Specific { get; set; }

        /// <summary>
        /// Left out when null; a value of zero is still written.
        /// </summary>
        [DataMember(Name = "ttl", IsRequired = false, EmitDefaultValue = false)]
        public int? TimeToLive { get; set; }

        /// <summary>
        /// Left out when false, so the field is only ever written as true.
        /// </summary>
        [DataMember(Name = "waitForDelivery", IsRequired = false, EmitDefaultValue = false)]
        public bool WaitForDelivery { get; set; }
    }
}
