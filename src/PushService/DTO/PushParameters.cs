/*
 * String-to-string map carried as the parameters member of a notification request.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
{
    [DataContract]
    public class PushParameters : Dictionary<string, string>
    {
    }
}
