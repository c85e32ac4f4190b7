    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
    {
        using System.Diagnostics.CodeAnalysis;

        /// <summary>
        /// Transport response from push service
        /// </summary>
        [ExcludeFromCodeCoverage]
        public class TransportResult
        {
            /// <summary>
            /// Gets or sets registration ID.
            /// </summary>
            public string RegistrationId { get; set; }

            /// <summary>
            /// Gets or sets the path.
            /// </summary>
            public string Path { get; set; }

            /// <summary>
            /// Gets or sets the message.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Gets or sets the deliver status.
            /// </summary>
            public bool? Delivered { get; set; }
        }
    }
