// Example: joins the library's classes as a user would and runs three jobs against the stand-in services:
//   dotnet run --project example -- http://127.0.0.1:5080
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Microsoft.Skype.CallingApps.ServiceClients;
using Microsoft.Skype.CallingApps.ServiceClients.ChatService;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.OptionsService;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var baseUri = new Uri(args.Length > 0 ? args[0].TrimEnd('/') + "/" : "http://127.0.0.1:5080/");
        // These five objects are shared by all three clients below.
        var logger = new StandardErrorLogger();
        var measurer = new LoggingHttpOperationMeasurer(logger);
        var obfuscator = new HashObfuscator();
        var clock = new Clock();
        // A single handler factory feeds each client's own HttpClientFactory.
        var handlers = new HttpMessageHandlerFactory();
        try
        {
            // A service token: provider factory -> lifetime manager factory -> token manager.
            var tokenConfiguration = new ServiceTokenConfiguration(baseUri);
            // The token chain runs from the provider factory, to the lifetime manager factory, to
            // the token manager.
            var tokenProviderFactory = new TokenProviderFactory<ServiceTokenConfiguration>(
                tokenConfiguration, new HttpClientFactory<TokenProvider<ServiceTokenConfiguration>>(handlers), measurer, clock, logger);
            var tokenManager = new TokenManager<ServiceTokenConfiguration>(
                new TokenLifetimeManagerFactory<ServiceTokenConfiguration>(tokenProviderFactory, clock, logger));
            // The same token manager is handed to the chat client later, so both steps draw tokens
            // from one manager.
            Token token = await tokenManager.Get();
            // Prints only the first eight characters of the access token.
            Console.WriteLine($"service token: {token.AccessToken.Substring(0, 8)}... ({token.TokenType}, expires in {token.ExpiresIn})");

            // A user option, written and read back.
            var optionsClient = new OptionsServiceClient(
                logger, obfuscator, new HttpClientFactory<OptionsServiceClient>(handlers), measurer, new OptionsConfiguration(baseUri));
            // Millisecond time makes each run write a different value, so the read-back check
            // cannot pass on a value left by an earlier run.
            string written = "granted at " + DateTime.UtcNow.ToString("HH:mm:ss.fff");
            await optionsClient.SetUserOption("8:alice", "recordingConsent", "value", written);
            string option = await optionsClient.GetUserOption("8:alice", "recordingConsent");
            Console.WriteLine($"option recordingConsent of 8:alice: {option}");
            // An ordinal comparison: any difference, including a null read, throws.
            if (option != written)
            {
                throw new InvalidOperationException($"option read back as '{option}', written as '{written}'");
            }

            // A chat message, sent on behalf of a user and read back.
            var chat = new ChatServiceClient<TokenManager<ServiceTokenConfiguration>, ChatConfiguration>(
                new ChatConfiguration(baseUri), tokenManager, new HttpClientFactory<IChatServiceClient<ChatConfiguration>>(handlers), measurer, logger, obfuscator, clock);
            const string conversationId = "19:example@thread.v2";
            // Taken from the same clock that is passed to the chat client, one minute back, and
            // passed to GetMessages as the since time.
            DateTime since = clock.CurrentUtcTime.AddMinutes(-1);
            // Format "N" gives 32 hex digits with no hyphens; the first eight make the text unique
            // to this run, so the check below matches only this message.
            string text = "Recording is ready (" + Guid.NewGuid().ToString("N").Substring(0, 8) + ")";
            NotifyResponse sent = await chat.NotifyOnBehalf(
                new NotificationData(conversationId, text, ChatMessageType.Text, "text", new OnBehalfOfData("8:alice")));
            var messages = (await chat.GetMessages(conversationId, since)).ToList();
            // Message ids are strings while MessageId is a nullable long, so the two are compared
            // through its decimal text.
            var readBack = messages.FirstOrDefault(m => m.Id == sent.MessageId?.ToString());
            Console.WriteLine($"chat message {sent.MessageId} read back from {conversationId} ({messages.Count} since {since:HH:mm:ss}): {readBack?.ImDisplayName}: {readBack?.Content}");
            // A message that is not found leaves readBack null, which also fails this check.
            if (readBack?.Content != text)
            {
                throw new InvalidOperationException("the sent message was not read back");
            }

            // Exit code 0 only after both read-back checks have passed.
            return 0;
        }
        catch (Exception exception)
        {
            // Every failure above, including the two checks, ends here with the full exception
            // text and exit code 1.
            Console.Error.WriteLine("example failed: " + exception);
            return 1;
        }
    }

    private class ServiceTokenConfiguration : ITokenProviderConfiguration<ServiceTokenConfiguration>
    {
        public ServiceTokenConfiguration(Uri baseUri)
        {
            // Resolved relative to baseUri, so the path lands under the base path; the {0} segment
            // is kept as it stands.
            this.ServiceUri = new Uri(baseUri, "{0}/oauth2/v2.0/token");
        }

        public string ClientId => "recorder-app";

        public string ClientSecret => "recorder-secret";

        public Uri ServiceUri { get; }

        public string Scope => "chat/.default";

        public string Resource => null;
    }

    private class OptionsConfiguration : IOptionsServiceClientConfiguration
    {
        public OptionsConfiguration(Uri baseUri)
        {
            // All three services share the same base URI.
            this.OptionsServiceEndpoint = baseUri;
        }

        public Uri OptionsServiceEndpoint { get; }

        public string ServiceName => "example";
    }

    private class ChatConfiguration : IChatServiceConfiguration
    {
        public ChatConfiguration(Uri baseUri)
        {
            this.ServiceUri = baseUri;
        }

        public string PartnerName => "example";

        public Uri ServiceUri { get; }

        public string CheckHealthUriTemplate => "health";

        public bool BypassMsaAuthentication => false;
    }
}
