namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    using System;

    /// <summary>
    /// Configures the Teams MiddleTier client
    /// </summary>
    public interface ITeamsMiddleTierConfig
    {
        /// <summary>
        /// Gets the uri of the Middle Tier service.
        /// </summary>
        Uri MiddleTierServiceUri { get; }

        /// <summary>
        /// Gets the path component to retrieve user information for Teams users
        /// </summary>
        string UserInfoRetrievalPath { get; }

        /// <summary>
        /// Gets the query component to retrieve user information for Teams users
        /// </summary>
        string UserInfoRetrievalQuery { get; }

        /// <summary>
        /// Gets the path component to retrieve avatar for Teams users
        /// </summary>
        string TeamsAvatarRetrievalPath { get; }

        /// <summary>
        /// Gets the query component to retrieve avatar for Teams users
        /// </summary>
        string TeamsAvatarRetrievalQuery { get; }
    }
}
