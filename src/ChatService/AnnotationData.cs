/*
 * Carries what is needed to annotate one chat message: its id, the target user, a property and
 * value pair, and on-behalf-of data. Everything is validated once at construction, so readers need
 * no further checks.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    using System;

    /// <summary>
    /// Data for making annotation for chat
    /// </summary>
    public class AnnotationData
    {
        public AnnotationData(long messageId, string userTo, string annotationProperty, string annotationValue, OnBehalfOfData onBehalfOf)
        {
            this.MessageId = messageId;
            // Whitespace-only strings are rejected the same way as null or empty ones. The message
            // id is not range checked, so zero or negative ids are accepted.
            this.UserTo = string.IsNullOrWhiteSpace(userTo) ? throw new ArgumentException("Parameter cannot be empty: userTo") : userTo;
            this.AnnotationProperty = string.IsNullOrWhiteSpace(annotationProperty) ? throw new ArgumentException("Parameter cannot be empty: annotationProperty") : annotationProperty;
            this.AnnotationValue = string.IsNullOrWhiteSpace(annotationValue) ? throw new ArgumentException("Parameter cannot be empty: annotationValue") : annotationValue;
            this.OnBehalfOf = onBehalfOf ?? throw new ArgumentNullException(nameof(onBehalfOf));
        }

        public string UserTo { get; }

        public long MessageId { get; }

        public string AnnotationProperty { get; }

        public string AnnotationValue { get; }

        public OnBehalfOfData OnBehalfOf { get; }
    }
}
