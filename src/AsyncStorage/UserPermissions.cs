/*
 * Pairs a user name with its permission strings. A null, empty or whitespace name throws
 * ArgumentException, while a null permission list becomes an empty array, so Permissions is never
 * null.
 */
using System;
using System.Collections.Generic;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class UserPermissions
    {
        public string UserName { get; }

        public IEnumerable<string> Permissions { get; }

        public UserPermissions(string userName, IEnumerable<string> permissions)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                throw new ArgumentException($"Value of parameter '{nameof(userName)}' cannot be empty", nameof(userName));
            }

            UserName = userName;
            Permissions = permissions ?? new string[0];
        }
    }
}
