    namespace Microsoft.Skype.CallingApps.ServiceClients.SchedulerService
    {
        using Newtonsoft.Json;

        /// <summary>
        /// Represents cart capability object in scheduled meeting.
        /// </summary>
        public class CartCapability
        {
            /// <summary>
            /// Gets or sets value indicating if cart is enabled for meeting.
            /// </summary>
            [JsonProperty("cartEnabled")]
            public bool Enabled { get; set; }

            /// <summary>
            /// Gets or sets Cart key.
            /// </summary>
            [JsonProperty("cartKey")]
            public string Key { get; set; }

            /// <summary>
            /// Gets or sets URL to cart service.
            /// </summary>
            [JsonProperty("cartUrl")]
            public string Url { get; set; }

            /// <summary>
            /// Gets or sets meeting id from cart.
            /// </summary>
            [JsonProperty("meetingId")]
            public string MeetingId { get; set; }
        }
    }
