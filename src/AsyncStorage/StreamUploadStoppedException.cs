/*
 * Raised by UploadStream writes after a chunk upload has failed; the failed upload's exception is
 * carried as the inner exception.
 */
using System;
using System.Security.Cryptography;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class StreamUploadStoppedException : Exception
    {
        public StreamUploadStoppedException(string message, Exception innerException) : base(message, innerException) { }
    }
}
