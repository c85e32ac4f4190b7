/*
 * Configuration holding the endpoint URI of the bot chat service.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.BotChatService
{
    public interface IBotChatServiceConfiguration
    {
        Uri ServiceUri { get; }
    }
}
