/*
 * Carries what a send or update of a chat message needs: target, text, type, content type, the
 * user acted for, an optional message id and attachment references. The constructor stores each
 * argument as given, with no checks, and the references list is kept by reference.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    using System.Collections.Generic;

    /// <summary>
    /// Data for sending or updating a chat message
    /// </summary>
    public class NotificationData
    {
        /// <summary>
        /// messageId and amsReferences default to null when the caller leaves them out.
        /// </summary>
        public NotificationData(string userTo, string message, ChatMessageType messageType, string contentType, OnBehalfOfData onBehalfOf, long? messageId = null, IEnumerable<string> amsReferences = null)
        {
            this.UserTo = userTo;
            this.Message = message;
            this.MessageType = messageType;
            this.ContentType = contentType;
            this.OnBehalfOf = onBehalfOf;
            this.MessageId = messageId;
            this.AmsReferences = amsReferences;
        }

        public string UserTo { get; }

        public string Message { get; }

        public ChatMessageType MessageType { get; }

        public string ContentType { get; }

        public OnBehalfOfData OnBehalfOf { get; }

        public long? MessageId { get; }

        public IEnumerable<string> AmsReferences { get; }
    }

    /// <summary>
    /// Text is 0 and RichText is 1, the default numeric values.
    /// </summary>
    public enum ChatMessageType
    {
        Text,
        RichText
    }
}
