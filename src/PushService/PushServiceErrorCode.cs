/*
 * Error codes for push notifications; only payload too large is defined.
 */
namespace Microsoft.Skype.CallingApps.ServiceClients.PushService
{
    public enum PushServiceErrorCode
    {
        PayloadTooLarge
    }
}
