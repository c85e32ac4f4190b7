namespace Microsoft.Skype.CallingApps.ServiceClients.TeamsMiddleTier
{
    /// <summary>
    /// An enum which represents the photo sizes available as query parameter for retrieving avatar
    /// </summary>
    public enum PhotoSize
    {
        /// <summary>
        /// 48x48 dimension photo
        /// </summary>
        HR48x48 = 48,

        /// <summary>
        /// 64x64 dimension photo
        /// </summary>
        HR64x64 = 64,

        /// <summary>
        /// 96x96 dimension photo
        /// </summary>
        HR96x96 = 96,

        /// <summary>
        /// 120x120 dimension photo
        /// </summary>
        HR120x120 = 120,

        /// <summary>
        /// 240x240 dimension photo
        /// </summary>
        HR240x240 = 240,

        /// <summary>
        /// 360x360 dimensions photo
        /// </summary>
        HR360x360 = 360,

        /// <summary>
        /// 432x432 dimension photo
        /// </summary>
        HR432x432 = 432,

        /// <summary>
        /// 504x504 dimension photo
        /// </summary>
        HR504x504 = 504,

        /// <summary>
        /// 648x648 dimension photo
        /// </summary>
        HR648x648 = 648
    }
}
