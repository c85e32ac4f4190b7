/*
 * Binds one account's id, password and scopes to an ISkypeTokenProvider, so callers request a
 * token with only a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Skype.CallingApps.ServiceClients.TokenAuth;

namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeToken
{
    public class UserBasedSkypeTokenProvider :
        ITokenProvider<ISkypeTokenProviderConfiguration>
    {
        private readonly ISkypeTokenProvider skypeTokenProvider;
        private readonly string skypeId;
        private readonly string password;
        private readonly string scopes;

        /// <summary>
        /// A null provider throws ArgumentNullException. A null, empty or whitespace id, password
        /// or scopes throws ArgumentException, with the parameter name as its message.
        /// </summary>
        public UserBasedSkypeTokenProvider(ISkypeTokenProvider skypeTokenProvider, string skypeId, string password, string scopes)
        {
            if (skypeTokenProvider == null)
            {
                throw new ArgumentNullException(nameof(skypeTokenProvider));
            }

            this.skypeTokenProvider = skypeTokenProvider;
            if (string.IsNullOrWhiteSpace(skypeId))
            {
                throw new ArgumentException("skypeId");
            }

            this.skypeId = skypeId;

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentException("password");
            }

            this.password = password;

            if (string.IsNullOrWhiteSpace(scopes))
            {
                throw new ArgumentException("scopes");
            }

            this.scopes = scopes;
        }

        public Task<Tuple<Token, DateTime>> RequestNewToken(CancellationToken cancellationToken = default(CancellationToken))
        {
            // Returns the inner task without awaiting it, so the inner provider's failures and
            // cancellation reach the caller through that task.
            return skypeTokenProvider.RequestNewToken(this.skypeId, this.password, this.scopes, cancellationToken);
        }
    }
}
