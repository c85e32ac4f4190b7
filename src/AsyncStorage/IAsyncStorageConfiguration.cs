/*
 * Settings for the async storage client: service and distribution URIs, document generation
 * timeout, upload conflict retry count, build version and platform id.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public interface IAsyncStorageConfiguration
    {
        Uri ServiceUri { get; }

        Uri DistributionUri { get; }

        TimeSpan DocumentGenerationTimeout { get; }

        int UploadConflictRetryCount { get; }

        string BuildVersion { get; }

        int PlatformId { get; }
    }
}
