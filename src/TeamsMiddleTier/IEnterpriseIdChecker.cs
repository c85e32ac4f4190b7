namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    /// <summary>
    /// A helper that determines whether the provided identity is an enterprise user
    /// </summary>
    public interface IEnterpriseIdChecker
    {
        /// <summary>
        /// Makes an indicative check to determine if the provided identity is an enterprise user
        /// </summary>
        /// <param name="enterpriseUserMri">User identity to be determined to be that of an enterprise user</param>
        /// <returns>True if the identity is an enterprise user</returns>
        bool IsEnterpriseSkypeUser(string enterpriseUserMri);
    }
}
