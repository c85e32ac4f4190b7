/*
 * Fetches the requested setting fields for one user, who is identified by MRI and tenant id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Microsoft.Skype.CallingApps.ServiceClients.IC3RuntimeClient
{
    public interface IIC3RuntimeClient
    {
        Task<IC3UserData> FetchSettings(string userMri, Guid tenantId, IEnumerable<string> queryFields);
    }
}
