    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
    {
        using System.Diagnostics.CodeAnalysis;

        /// <summary>
        /// Notification result response from push service
        /// </summary>
        [ExcludeFromCodeCoverage]
        public class NotificationResult
        {
            /// <summary>
            /// Gets or sets notification count including transport and device models.
            /// </summary>
            public int NotificationCount { get; set; }

            /// <summary>
            /// Gets or sets disposition.
            /// </summary>
            public TransportResult[] Disposition { get; set; }
        }
    }
