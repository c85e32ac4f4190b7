/*
 * Push service reply: the notification count and one delivery result per transport under
 * disposition.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
{
    [ExcludeFromCodeCoverage]
    [DataContract]
    internal class NotificationResponse
    {
        [DataMember(Name = "notificationCount")]
        public int NotificationCount { get; set; }

        [DataMember(Name = "disposition")]
        public TransportResponse[] Disposition { get; set; }
    }
}
