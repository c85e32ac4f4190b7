/*
 * Signals a failed health check and carries the failure summary as its message.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.Healthcheck
{
    using System;

    public class HealthCheckException : Exception
    {
        public HealthCheckException(string message) : base(message)
        {
        }
    }
}
