/*
 * Token provider that picks its service URI per tenant by putting the tenant into the configured
 * URI text; everything else comes from TokenProvider.
 */
using System;
using Microsoft.Skype.CallingApps.Logging;
using Microsoft.Skype.CallingApps.ServiceClients.HttpClient;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    public class TenantSpecificTokenProvider<TTokenProviderConfiguration> : TokenProvider<TTokenProviderConfiguration> where TTokenProviderConfiguration : ITokenProviderConfiguration<TTokenProviderConfiguration>
    {
        private const string CommonTenant = "common";
        private readonly string tenantId;

        public TenantSpecificTokenProvider(
            string tenantId,
            IHttpClientFactory<TokenProvider<TTokenProviderConfiguration>> clientFactory,
            IOutgoingHttpOperationMeasurer outgoingHttpOperationMeasurer,
            ITokenProviderConfiguration<TTokenProviderConfiguration> config,
            IClock clock,
            ILogger logger)
            : base(clientFactory, outgoingHttpOperationMeasurer, config, clock, logger)
        {
            this.tenantId = tenantId;
        }

        protected override Uri PrepareServiceUri()
        {
            // A null or empty tenant becomes "common", so the configured URI also works for
            // requests without a tenant.
            var tenant = string.IsNullOrEmpty(this.tenantId)
                                        ? CommonTenant
                                        : this.tenantId;
            // The configured URI's text is used as a format string: a "{0}" in it takes the
            // tenant, so tenant "abc" fills that segment with abc. Text without placeholders comes
            // back unchanged.
            return new Uri(string.Format(this.config.ServiceUri.ToString(), tenant));
        }
    }
}
