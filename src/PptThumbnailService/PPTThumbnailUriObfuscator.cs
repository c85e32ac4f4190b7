using System;
using System.Web;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;

namespace Microsoft.Skype.CallingApps.ServiceClients.PptThumbnailService
{
    public class PPTThumbnailUriObfuscator
    {
        public static string ObfuscateRequestUri(string uriString, IObfuscator obfuscator)
        {
            // A URI containing no "url" text (case-sensitive) cannot carry the parameter and is
            // returned unchanged.
            if (!uriString.Contains("url"))
            {
                return uriString;
            }

            if (Uri.TryCreate(uriString, UriKind.Absolute, out Uri uri))
            {
                var uriBuilder = new UriBuilder(uri);
                var query = HttpUtility.ParseQueryString(uri.Query);
                string powerPointUrl = query.Get("url");
                // ParseQueryString has already decoded the value, so the replacements below work
                // on the plain address.
                if (string.IsNullOrEmpty(powerPointUrl))
                {
                    return uri.AbsoluteUri;
                }

                string obfuscatedPptUri = powerPointUrl;

                var pptUri = new Uri(powerPointUrl);
                ObfuscateQueryValue(obfuscator, pptUri, "tempauth", ref obfuscatedPptUri);

                ObfuscateUriPath(obfuscator, pptUri, ref obfuscatedPptUri);

                ObfuscateHostName(obfuscator, pptUri, ref obfuscatedPptUri, "sharepoint-df.com", "sharepoint.com");

                query.Set("url", obfuscatedPptUri);
                // query.ToString re-encodes the parameters, so the rewritten address comes back
                // escaped inside the result.
                uriBuilder.Query = query.ToString();
                return uriBuilder.Uri.AbsoluteUri;
            }

            return uriString;
        }

        private static void ObfuscateHostName(IObfuscator obfuscator, Uri uri, ref string obfuscatedUri, params string[] knownHostNames)
        {
            var host = uri.Host;
            string hostNamePrefix = host;

            foreach (string knownHostName in knownHostNames)
            {
                if (host.EndsWith(knownHostName))
                {
                    int indexOfKnownHostName = host.IndexOf(knownHostName, StringComparison.InvariantCultureIgnoreCase);
                    hostNamePrefix = host.Substring(0, indexOfKnownHostName).TrimEnd('.');
                    break;
                }
            }

            if (!string.IsNullOrEmpty(hostNamePrefix))
            {
                obfuscatedUri = obfuscatedUri.Replace(hostNamePrefix, obfuscator.Obfuscate(hostNamePrefix, ObfuscationTag.DataObject));
            }
        }

        private static void ObfuscateUriPath(IObfuscator obfuscator, Uri uri, ref string obfuscatedUri)
        {
            // Slashes are trimmed, so "/sites/a/deck.pptx" is replaced as "sites/a/deck.pptx".
            string path = uri.AbsolutePath.Trim('/');
            if (!string.IsNullOrEmpty(path))
            {
                obfuscatedUri = obfuscatedUri.Replace(path, obfuscator.Obfuscate(path, ObfuscationTag.DataObject));
            }
        }

        private static void ObfuscateQueryValue(IObfuscator obfuscator, Uri uri, string tempAuthQueryKey, ref string obfuscatedUri)
        {
            string value = HttpUtility.ParseQueryString(uri.Query).Get(tempAuthQueryKey);
            if (!string.IsNullOrEmpty(value))
            {
                // The token is tagged as an access token, while the path and host prefix are
                // tagged as data objects.
                obfuscatedUri = obfuscatedUri.Replace(value, obfuscator.Obfuscate(value, ObfuscationTag.AccessToken));
            }
        }
    }
}
