namespace Microsoft.Skype.CallingApps.ServiceClients.SchedulerService
{
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Client to use the Scheduler Service
    /// </summary>
    public interface ISchedulerServiceClient
    {
        /// <summary>
        /// Retrieves the meeting by join URL.
        /// </summary>
        Task<ScheduledMeeting> GetMeetingByJoinUrl(string joinUrl, string callId, CancellationToken cancellationToken);
    }
}
