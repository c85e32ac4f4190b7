/*
 * Builds the client name and version strings once, at type initialization, from the assembly that
 * contains this code rather than from the calling app. It also provides the conversion of a
 * DateTime to milliseconds since the Unix epoch.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    using System;
    using System.Reflection;

    /// <summary>
    /// Client identification sent with skypetoken requests.
    /// </summary>
    internal static class ChatServiceConstants
    {
        /// <summary>
        /// GetExecutingAssembly names this library, so every app that uses it reports the same name
        /// and version.
        /// </summary>
        private static readonly AssemblyName ClientAssembly = Assembly.GetExecutingAssembly().GetName();

        public static readonly string ClientInfo = $"clientName={ClientAssembly.Name}; clientVer={ClientAssembly.Version}";

        public static readonly string UserAgent = $"{ClientAssembly.Name}/{ClientAssembly.Version}";
    }

    public static class DateTimeExtensions
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static ulong ToChatServiceTime(this DateTime dateTime)
        {
            // A DateTime of Unspecified kind is treated as local by ToUniversalTime; the cast
            // truncates any fraction, so 1.5 seconds past the epoch gives 1500.
            return (ulong)(dateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalMilliseconds;
        }
    }
}
