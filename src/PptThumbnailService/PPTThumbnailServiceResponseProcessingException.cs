/*
 * Thrown when a downloaded body is neither a readable zip of slides nor, for ranges, an image.
 */
using System;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PPTThumbnailServiceResponseProcessingException : Exception
    {
        public PPTThumbnailServiceResponseProcessingException(string message)
            : base(message)
        {
        }
    }
}
