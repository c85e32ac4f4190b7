/*
 * Contract for a chat service client; the type parameter ties an implementation to one
 * IChatServiceConfiguration type. It posts and updates notifications and annotations on behalf of
 * a user, lists conversations and their messages since a start time, and reads meetings and
 * groups. Some of these calls take on-behalf-of data.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService.DataModel;

namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    public interface IChatServiceClient<T>
        where T : IChatServiceConfiguration
    {
        Task<NotifyResponse> NotifyOnBehalf(NotificationData notificationData, CancellationToken cancellationToken);

        Task<NotifyResponse> UpdateNotificationOnBehalf(NotificationData notificationData, CancellationToken cancellationToken);

        Task AnnotateOnBehalf(AnnotationData annotationData, CancellationToken cancellationToken);

        Task<IEnumerable<Conversation>> GetConversations(int stopAfterConversationsCountRetrieved, CancellationToken cancellationToken);

        Task<IEnumerable<Message>> GetMessages(string conversationId, DateTime startTime, CancellationToken cancellationToken);

        Task<Meeting> GetMeetingOnBehalf(string threadId, string messageId, OnBehalfOfData onBehalfOf, CancellationToken cancellationToken);

        Task<Group> GetGroup(string groupId, CancellationToken cancellationToken);

        Task<Group> GetGroupOnBehalf(string groupId, OnBehalfOfData onBehalfOf, CancellationToken cancellationToken);
    }
}
