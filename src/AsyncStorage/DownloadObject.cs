/*
 * Immutable holder for a downloaded view: its content stream, byte length and content type, all
 * set once in the constructor without checks.
 */
using System.IO;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class DownloadObject
    {
        public Stream Stream { get; }

        public long LengthInBytes { get; }

        public string ContentType { get; }

        public DownloadObject(Stream stream, long lengthInBytes, string contentType)
        {
            Stream = stream;
            LengthInBytes = lengthInBytes;
            ContentType = contentType;
        }
    }
}
