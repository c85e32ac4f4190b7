namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    /// <summary>
    /// Result of sending or updating a chat message
    /// </summary>
    public class NotifyResponse
    {
        public NotifyResponse(long? messageId)
        {
            this.MessageId = messageId;
        }

        public long? MessageId { get; }
    }
}
