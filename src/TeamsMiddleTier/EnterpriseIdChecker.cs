namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    using System;

    /// <summary>
    /// Takes an MRI in the "8:orgid:" space, compared ignoring case, as an enterprise user.
    /// </summary>
    public class EnterpriseIdChecker : IEnterpriseIdChecker
    {
        private const string EnterpriseMriPrefix = SkypeConstants.SkypeMriPrefix + "orgid:";

        public bool IsEnterpriseSkypeUser(string enterpriseUserMri)
        {
            return enterpriseUserMri != null && enterpriseUserMri.StartsWith(EnterpriseMriPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
