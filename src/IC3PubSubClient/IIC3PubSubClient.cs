/*
 * Publishes a recording event through a pub-sub client tied to one configuration type; the
 * cancellation token is optional and defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient.DataModel;

namespace Microsoft.Skype.CallingApps.ServiceClients.IC3PubSubClient
{
    public interface IIC3PubSubClient<T>
        where T : IIC3PubSubClientConfiguration
    {
        Task PublishRecordingEvent(RecordingEvent recordingEvent, CancellationToken cancellationToken = default(CancellationToken));
    }
}
