namespace Microsoft.Skype.CallingApps.ServiceClients.SkypeConsumerAvatar
{
    /// <summary>
    /// Available photo sizes
    /// </summary>
    public enum PhotoSize
    {
        /// <summary>
        /// Small size
        /// </summary>
        S = 115,

        /// <summary>
        /// Medium size
        /// </summary>
        M = 109,

        /// <summary>
        /// Large size
        /// </summary>
        L = 108
    }
}
