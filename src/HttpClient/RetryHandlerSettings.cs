/*
 * Holds a retry count and a request timeout. A count of zero is accepted, a negative count throws
 * ArgumentException, and the timeout is stored unchecked.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.HttpClient
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [ExcludeFromCodeCoverage]
    public class RetryHandlerSettings
    {
        public int RetryCount { get; }

        public TimeSpan RetryRequestTimeout { get; }

        public RetryHandlerSettings(int retryCount, TimeSpan retryRequestTimeout)
        {
            if (retryCount < 0)
            {
                throw new ArgumentException("Should be >= 0", nameof(retryCount));
            }

            this.RetryCount = retryCount;
            this.RetryRequestTimeout = retryRequestTimeout;
        }
    }
}
