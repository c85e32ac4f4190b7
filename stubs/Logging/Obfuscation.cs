// Stand-in for the logging assembly's obfuscation types (no registry serves that assembly).
using System;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.Skype.CallingApps.Logging.Obfuscation
{
    public enum ObfuscationTag
    {
        AccessToken,
        Attribute,
        CredentialData,
        DataObject,
        Identity,
        Pid,
        Secret,
        ServiceIdentifiableIdentifier,
        SkypeUserId,
        TeamsAccountToken
    }

    public interface IObfuscator
    {
        string Obfuscate(object value, ObfuscationTag tag);
    }

    /// <summary>
    /// Replaces a value with its tag and a short SHA-256 hash of its text; null stays null.
    /// </summary>
    public class HashObfuscator : IObfuscator
    {
        public string Obfuscate(object value, ObfuscationTag tag)
        {
            if (value == null)
            {
                return null;
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value.ToString()));
            return $"{tag}:{Convert.ToHexString(hash, 0, 6).ToLowerInvariant()}";
        }
    }
}
