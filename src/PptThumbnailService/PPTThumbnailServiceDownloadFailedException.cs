/*
 * Thrown when sending a thumbnail request or reading its body fails; the client passes the
 * original exception as inner exception and puts the correlation id in the message.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PPTThumbnailServiceDownloadFailedException : Exception
    {
        public PPTThumbnailServiceDownloadFailedException(string message)
            : base(message)
        {
        }

        public PPTThumbnailServiceDownloadFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
