/*
 * Outcomes of document generation, numbered like HTTP status codes, with 0 for an unknown state.
 */
using Newtonsoft.Json;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public enum DocumentGenerationResult
    {
        UnknownViewState = 0,

        InProgress = 100,

        Success = 200,

        Failed = 500,

        NoContent = 404
    }
}
