/*
 * Builds one HttpClient at construction and hands that same instance to every GetClient call. The
 * innermost handler comes from the injected factory. When it is an HttpClientHandler, its own
 * redirects are turned off, cookies are bound to the given container or disabled, and name
 * mismatches in server certificates can be tolerated. A RedirectHander is placed outermost, ahead
 * of the supplied delegating handlers, and an optional timeout is applied.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Linq;

    /// <summary>
    /// A generic httpClient factory to provide a shared single instance of an HttpClient.
    /// </summary>
    /// <typeparam name="T">type of HttpClient wrapper needed.</typeparam>
    public class HttpClientFactory<T> : IHttpClientFactory<T>
    {
        private readonly TimeSpan? httpClientTimeout;
        private readonly CookieContainer cookieContainer;
        private readonly DelegatingHandler[] handlers;
        private readonly System.Net.Http.HttpClient client;
        private readonly IHttpMessageHandlerFactory httpMessageHandlerFactory;
        private readonly bool disableServerNameMismatchCheck;

        public HttpClientFactory(IHttpMessageHandlerFactory httpMessageHandlerFactory, params DelegatingHandler[] handlers)
            : this(httpMessageHandlerFactory, null, null, handlers)
        {
        }

        public HttpClientFactory(IHttpMessageHandlerFactory httpMessageHandlerFactory, TimeSpan? httpClientTimeout, CookieContainer cookieContainer, params DelegatingHandler[] handlers)
            : this(httpMessageHandlerFactory, httpClientTimeout, cookieContainer, false, handlers)
        {
        }

        public HttpClientFactory(IHttpMessageHandlerFactory httpMessageHandlerFactory, TimeSpan? httpClientTimeout, CookieContainer cookieContainer, bool disableServerNameMismatchCheck, params DelegatingHandler[] handlers)
        {
            this.httpMessageHandlerFactory = httpMessageHandlerFactory ?? throw new ArgumentNullException(nameof(httpMessageHandlerFactory));
            this.httpClientTimeout = httpClientTimeout;
            this.cookieContainer = cookieContainer;
            this.handlers = handlers;
            this.disableServerNameMismatchCheck = disableServerNameMismatchCheck;
            // The handlers, cookie container and timeout are read only here, so changing them
            // later has no effect on the client.
            this.client = this.CreateClient();
        }

        private System.Net.Http.HttpClient CreateClient()
        {
            HttpMessageHandler handler = this.httpMessageHandlerFactory.GetMessageHandler();
            if (handler is HttpClientHandler httpClientHandler)
            {
                // RedirectHander follows redirects instead. If the inner handler followed them
                // itself, 301, 302 and 307 responses would never reach it.
                httpClientHandler.AllowAutoRedirect = false;
                if (this.cookieContainer != null)
                {
                    httpClientHandler.CookieContainer = this.cookieContainer;
                }
                else
                {
                    // Without a container, cookies are neither stored nor sent, rather than the
                    // handler falling back to its own default container.
                    httpClientHandler.UseCookies = false;
                }

                if (this.disableServerNameMismatchCheck)
                {
                    httpClientHandler.ServerCertificateCustomValidationCallback = (sender, certificate, chain, errors) => NoDnsNameCheckServerCertificateValidator(errors);
                }
            }

            // RedirectHander comes first, so it wraps every supplied handler, and each redirect
            // hop passes through them again.
            var allHandlers = new RedirectHander[] { new RedirectHander() }.Concat(this.handlers);
            var httpClient = new System.Net.Http.HttpClient(System.Net.Http.HttpClientFactory.CreatePipeline(handler, allHandlers));
            // Without a value, the HttpClient default timeout stays in place.
            if (this.httpClientTimeout.HasValue)
            {
                httpClient.Timeout = this.httpClientTimeout.Value;
            }

            return httpClient;
        }

        /// <summary>
        /// The flags must equal one of the two values exactly. For example,
        /// RemoteCertificateNameMismatch combined with RemoteCertificateChainErrors is rejected,
        /// while a name mismatch alone is accepted.
        /// </summary>
        private static bool NoDnsNameCheckServerCertificateValidator(SslPolicyErrors sslPolicyErrors)
            => sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;

        public System.Net.Http.HttpClient GetClient()
        {
            return this.client;
        }
    }
}
