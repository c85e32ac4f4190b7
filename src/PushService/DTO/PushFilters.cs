    namespace Microsoft.Skype.CallingApps.ServiceClients.PushService.DTO
    {
        using System.Collections.Generic;
        using System.Diagnostics.CodeAnalysis;
        using System.Runtime.Serialization;

        /// <summary>
        /// Filters for identifying recipient from the push service list.
        /// </summary>
        [DataContract]
        public class PushFilters : List<PushFilter>
        {
        }
    }
