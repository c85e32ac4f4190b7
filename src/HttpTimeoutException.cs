/*
 * Plain exception type for timeouts, with message-only and message-with-inner-exception
 * constructors; it adds no state beyond Exception.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    [ExcludeFromCodeCoverage]
    public class HttpTimeoutException : Exception
    {
        public HttpTimeoutException(string message)
            : base(message)
        {
        }

        public HttpTimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
