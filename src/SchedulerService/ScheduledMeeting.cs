    namespace Microsoft.Skype.CallingApps.ServiceClients.SchedulerService
    {
        using System.Diagnostics.CodeAnalysis;
        using Newtonsoft.Json;

        /// <summary>
        /// Represents response from Scheduler Service with scheduled meeting information.
        /// </summary>
        public class ScheduledMeeting
        {
            /// <summary>
            /// Gets or sets cart capability object of meeting.
            /// </summary>
            [JsonProperty("cartCapability")]
            public CartCapability CartCapability { get; set; }
        }
    }
