/*
 * Turns a JSON document-generation status reply into a typed result. The constructor reads the raw
 * fields, then maps the view_state value, ignoring case, to a DocumentGenerationResult. View
 * length and content type are read only when the view is ready. IsFinal and IsRedirect are derived
 * from that result, so a poller can stop on a final result, or follow StatusLocation when the
 * state was not recognized.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients.AsyncStorage
{
    public class DocumentGenerationResponse
    {
        /// <summary>
        /// InProgress and UnknownViewState are left out of this set, so IsFinal is false for them
        /// and a poller keeps asking.
        /// </summary>
        private static readonly HashSet<DocumentGenerationResult> FinalStatuses = new HashSet<DocumentGenerationResult>
        {
            DocumentGenerationResult.Success,
            DocumentGenerationResult.Failed,
            DocumentGenerationResult.NoContent
        };

        public DocumentGenerationResult Result { get; private set; }

        public string ContentState { get; }

        public string ViewLocation { get; }

        public string StatusLocation { get; }

        public long ViewLength { get; }

        public string ViewContentType { get; }

        public bool IsFinal => FinalStatuses.Contains(Result);

        /// <summary>
        /// True only when view_state matched none of the known values and status_location is
        /// non-empty; for example, view_state is absent and status_location is set.
        /// </summary>
        public bool IsRedirect => DocumentGenerationResult.UnknownViewState == Result && !string.IsNullOrEmpty(StatusLocation);

        public JObject Source { get; }

        public DocumentGenerationResponse(JObject source)
        {
            Source = source ?? throw new ArgumentNullException(nameof(source));
            ContentState = source["content_state"]?.Value<string>();
            ViewLocation = source["view_location"]?.Value<string>();
            StatusLocation = source["status_location"]?.Value<string>();

            var viewStateValue = source["view_state"]?.Value<string>();
            if (StringComparer.InvariantCultureIgnoreCase.Equals("ready", viewStateValue))
            {
                Result = DocumentGenerationResult.Success;
                // A missing view_length yields 0 rather than throwing.
                ViewLength = source["view_length"]?.Value<long>() ?? 0;
                ViewContentType = source["view_content_type"]?.Value<string>();
            }
            else if (StringComparer.InvariantCultureIgnoreCase.Equals("failed", viewStateValue))
            {
                Result = DocumentGenerationResult.Failed;
            }
            else if (StringComparer.InvariantCultureIgnoreCase.Equals("in progress", viewStateValue))
            {
                Result = DocumentGenerationResult.InProgress;
            }
            else if (StringComparer.InvariantCultureIgnoreCase.Equals("none", viewStateValue))
            {
                // A view_state of none becomes NoContent only when content_state is no content or
                // expired; any other content_state leaves Result at UnknownViewState.
                if (StringComparer.InvariantCultureIgnoreCase.Equals("no content", ContentState) || StringComparer.InvariantCultureIgnoreCase.Equals("expired", ContentState))
                {
                    Result = DocumentGenerationResult.NoContent;
                }
            }
        }
    }
}
