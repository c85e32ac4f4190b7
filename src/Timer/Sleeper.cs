/*
 * Waits through Task.Delay: the task completes after the duration, or ends canceled once the token
 * is canceled.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.Timer
{
    [ExcludeFromCodeCoverage]
    public class Sleeper : ISleeper
    {
        public Task Delay(System.TimeSpan duration, CancellationToken cancellationToken)
        {
            return Task.Delay(duration, cancellationToken);
        }
    }
}
