namespace Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient.DataModel
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// The recording event that gets published to partners.
    /// </summary>
    public class RecordingEvent
    {
        /// <summary>
        /// The URI of the recording data which could be locally or remtoely stored.
        /// </summary>
        [JsonProperty("recordingUri")]
        public Uri RecordingUri { get; set; }

        /// <summary>
        /// The OID which should be specified by any partner customer.
        /// </summary>
        [JsonProperty("ownerOID")]
        public string OwnerOID { get; set; }

        /// <summary>
        /// The TID which should be specified by any partner customer.
        /// </summary>
        [JsonProperty("ownerTID")]
        public string OwnerTID { get; set; }

        /// <summary>
        /// The id of the call which has been recorded.
        /// </summary>
        [JsonProperty("callId")]
        public string CallId { get; set; }

        /// <summary>
        /// The thread id of the call which has been recorded and will be used for integration in Teams meetings.
        /// </summary>
        [JsonProperty("threadId")]
        public string ThreadId { get; set; }

        /// <summary>
        /// The thread message id which is used for integration in Teams meetings.
        /// </summary>
        [JsonProperty("threadMessageId")]
        public string ThreadMessageId { get; set; }

        /// <summary>
        /// The start time when the recording started.
        /// </summary>
        [JsonProperty("startTime")]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// The duration of the recording.
        /// </summary>
        [JsonProperty("duration")]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// The event type.
        /// </summary>
        [JsonProperty("eventType")]
        public string EventType { get; } = "CallRecordingEvent";
    }
}
