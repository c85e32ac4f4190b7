/*
 * Contract for sending a bot activity message to a conversation thread, with a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Schema;

namespace Microsoft.Skype.CallingApps.ServiceClients.BotChatService
{
    public interface IBotChatServiceClient
    {
        Task Notify(string threadId, IActivity message, CancellationToken cancellationToken);
    }
}
