/*
 * Puts the current UTC time behind an interface that callers can replace.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    public interface IClock
    {
        DateTime CurrentUtcTime { get; }
    }
}
