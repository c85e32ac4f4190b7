using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.OptionsService
{
    /// <summary>
    /// Reads and writes per-user options.
    /// </summary>
    public interface IOptionsServiceClient
    {
        /// <summary>
        /// Gets the option from options service
        /// </summary>
        /// <param name="userId">id of the user</param>
        /// <param name="optionName">name of the option</param>
        /// <param name="cancellationToken">a token to abort the async request with</param>
        /// <returns>option</returns>
        Task<string> GetUserOption(string userId, string optionName, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Sets a user option in options service
        /// </summary>
        /// <param name="userId">id of the user</param>
        /// <param name="optionName">name of the option</param>
        /// <param name="optionKey">option key (which option setting to update)</param>
        /// <param name="optionValue">option value (what to update it to)</param>
        /// <param name="cancellationToken">a token to abort the async request with</param>
        /// <returns>none</returns>
        Task SetUserOption(string userId, string optionName, string optionKey, object optionValue, CancellationToken cancellationToken = default(CancellationToken));
    }
}
