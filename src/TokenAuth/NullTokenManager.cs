/*
 * Token manager that requests nothing: each Get returns a completed task holding a new empty
 * Token.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.TokenAuth
{
    [ExcludeFromCodeCoverage]
    internal class NullTokenManager : ITokenManager
    {
        public Task<Token> Get(CancellationToken cancellationToken = default) => Task.FromResult(new Token());
    }
}
