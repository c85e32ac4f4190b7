/*
 * Shared constants, holding the prefix string for Skype MRIs.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients
{
    internal static class SkypeConstants
    {
        public const string SkypeMriPrefix = "8:";
    }
}
