/*
 * Obtains a Skype token for a user name and password. RequestNewToken hashes the credentials with
 * MD5, posts the hash in a body built from the configured template, and turns the JSON reply into
 * a Token. The constructor rejects null dependencies and validates the configuration. The token is
 * returned paired with the clock time read after the reply arrives.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;
using Microsoft.Skype.CallingApps.ServiceClients.Validation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeToken
{
    public class SkypeTokenProvider : ISkypeTokenProvider
    {
        private readonly System.Net.Http.HttpClient httpClient;
        private readonly IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer;
        private readonly ISkypeTokenProviderConfiguration config;
        private readonly IClock clock;
        private readonly ILogger logger;

        public SkypeTokenProvider(
            IHttpClientFactory<ISkypeTokenProvider> clientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            ISkypeTokenProviderConfiguration config,
            IClock clock,
            ILogger logger)
        {
            this.httpClient = clientFactory?.GetClient() ?? throw new ArgumentNullException(nameof(clientFactory));
            this.outgoingHttpOperationMeasurer = outgoingHttpOperationMeasurer ?? throw new ArgumentNullException(nameof(outgoingHttpOperationMeasurer));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            // Runs only once config is assigned, since it reads this.config. A missing ServiceUri,
            // or an empty body template or content type, stops construction.
            this.ValidateConfiguration();
            this.clock = clock ?? throw new ArgumentNullException(nameof(clock));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task<Tuple<Token, DateTime>> RequestNewToken(string skypeId, string password, string scopes, CancellationToken cancellationToken = default(CancellationToken))
        {
            this.logger.Verbose("New Skype token requested from service for user: " + skypeId);
            // Hashes the bytes of "id\nskyper\npassword". Encoding.ASCII turns any non-ASCII
            // character into '?'. The 16-byte MD5 digest becomes a 24-character Base64 string
            // ending in "==".
            var binary = Encoding.ASCII.GetBytes(skypeId + "\n" + "skyper" + "\n" + password);
            string passwordHash;

            using (var md5 = MD5.Create())
            using (var memoryStream = new MemoryStream(binary))
            {
                byte[] hash = md5.ComputeHash(memoryStream);
                passwordHash = Convert.ToBase64String(hash);
            }

            // Template placeholders: {0} is the user id, {1} the password hash and {2} the scopes.
            var content = new StringContent(string.Format(this.config.BodyStringContentTemplate, skypeId, passwordHash, scopes), Encoding.UTF8);
            // Replaces the text/plain type that StringContent sets by default. Parse throws on a
            // malformed configured value.
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(this.config.ContentType);

            // There is no try here, so HTTP, status and parsing failures all reach the caller.
            var response = await this.outgoingHttpOperationMeasurer.MeasureAsync(
                async () => await this.httpClient.PostAsync(this.config.ServiceUri, content, cancellationToken), nameof(this.RequestNewToken)).ConfigureAwait(false);

            await response.EnsureSuccessStatusCodeExtended().ConfigureAwait(false);

            var responseJObject = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            // Reads "skypetoken" as the access token and "expiresIn" as whole seconds, so 3600
            // gives one hour. Scope echoes the requested scopes, not anything from the reply.
            var token = new Token()
            {
                AccessToken = responseJObject["skypetoken"].Value<string>(),
                ExpiresIn = TimeSpan.FromSeconds(responseJObject["expiresIn"].Value<int>()),
                Scope = scopes
            };

            this.logger.Verbose("Token successfully requested from service for user: " + skypeId);
            // Pairing the token with the current UTC time gives ExpiresIn an absolute starting
            // point.
            return Tuple.Create(token, this.clock.CurrentUtcTime);
        }

        private void ValidateConfiguration()
        {
            ConfigurationValidation.ThrowOnNull<ISkypeTokenProviderConfiguration>(this.config.ServiceUri, nameof(this.config.ServiceUri));
            ConfigurationValidation.ThrowOnNullOrEmpty<ISkypeTokenProviderConfiguration>(this.config.BodyStringContentTemplate, nameof(this.config.BodyStringContentTemplate));
            ConfigurationValidation.ThrowOnNullOrEmpty<ISkypeTokenProviderConfiguration>(this.config.ContentType, nameof(this.config.ContentType));
        }
    }
}
