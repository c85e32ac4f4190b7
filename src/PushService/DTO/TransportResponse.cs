/*
 * One transport's delivery result within a notification response: registration id, path, message
 * and a delivered flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
{
    [ExcludeFromCodeCoverage]
    [DataContract]
    internal class TransportResponse
    {
        [DataMember(Name = "registrationId")]
        public string RegistrationId { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// Nullable, so a reply without a delivered value reads as null rather than false.
        /// </summary>
        [DataMember(Name = "delivered")]
        public bool? Delivered { get; set; }
    }
}
