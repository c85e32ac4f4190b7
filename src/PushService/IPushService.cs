using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
{
    /// <summary>
    /// Disposable, so owners should dispose it when done.
    /// </summary>
    public interface IPushService : IDisposable
    {
        /// <summary>
        /// Sends a Push Notification to a particular recipient.
        /// </summary>
        /// <param name="pushEvent">Event which occured, which triggers queueing of this push.</param>
        /// <param name="recipientSkypeId">The Id of the Recipient who will receive the push. Id of any object in Skype (Could be User/Channel/Group...)</param>
        /// <param name="genericPayload">Payload to be encoded and sent in the notification.</param>
        /// <param name="filters">Filters to be applied on devices for a push notification. <see cref="PushFilters"/>.</param>
        /// <param name="parameters">Push Parameters passed alongside push request.</param>
        /// <param name="waitForDelivery">if the call should wait until notification Payload is actually delivered to device, which can result in major Delays</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<NotificationResult> SendPushNotificationAsync(uint pushEvent, string recipientSkypeId, object genericPayload = null, PushFilters filters = null, PushParameters parameters = null, bool waitForDelivery = false, CancellationToken cancellationToken = default(CancellationToken));
    }
}
