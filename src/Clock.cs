using System;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    [ExcludeFromCodeCoverage]
    public class Clock : IClock
    {
        /// <summary>
        /// The system's current time in UTC.
        /// </summary>
        public DateTime CurrentUtcTime => DateTime.UtcNow;
    }
}
