namespace Microsoft.Skype.CallingApps.ServiceClients.ChatService
{
    /// <summary>
    /// The user a request is made on behalf of, with an optional proof token.
    /// </summary>
    public class OnBehalfOfData
    {
        public OnBehalfOfData(string user, string token = null)
        {
            this.User = user;
            this.Token = token;
        }

        public string User { get; }

        public string Token { get; }
    }
}
