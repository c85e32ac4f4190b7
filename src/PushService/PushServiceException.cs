    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
    {
        using System;
        using System.Diagnostics.CodeAnalysis;
        using System.Runtime.Serialization;
        using Microsoft.Skype.CallingApps.Logging;

        /// <summary>
        /// Exception object to provide details regarding the exceptions from the Push service.
        /// </summary>
        [Serializable]
        [ExcludeFromCodeCoverage]
        public class PushServiceException : Exception
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="PushServiceException"/> class.
            /// </summary>
            /// <param name="errorCode">Error Code</param>
            /// <param name="message">Error Message</param>
            public PushServiceException(PushServiceErrorCode errorCode, string message)
                : base(message)
            {
                // ErrorCode is set only by this constructor. The serialization constructor does
                // not restore it, so a deserialized instance has the default code.
                this.ErrorCode = errorCode;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="PushServiceException"/> class.
            /// </summary>
            /// <param name="info">Serialization info</param>
            /// <param name="context">Serialization context</param>
            public PushServiceException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }

            /// <summary>
            /// Gets error code.
            /// </summary>
            public PushServiceErrorCode ErrorCode { get; private set; }
        }
    }
