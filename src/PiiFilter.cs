using System;
using Microsoft.Skype.CallingApps.Logging.Obfuscation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Skype.CallingApps.ServiceClients
{
    /// <summary>
    /// Pairs a match pattern with a function that replaces the matched value.
    /// </summary>
    public class PiiFilterBase<TInputData, TOutputData>
    {
        public string MatchableSubstring { get; set; }

        public Func<TInputData, TOutputData> MatchEvaluator { get; set; }
    }

    public class PiiFilter<TInputData> : PiiFilterBase<TInputData, string>
    {
    }

    /// <summary>
    /// A filter for JSON bodies. The matched token is replaced by the evaluator's result.
    /// </summary>
    public class JsonPiiFilter : PiiFilterBase<JToken, JToken>
    {
        public static Func<JToken, JToken> CreateMatchEvaluator(Func<JToken, string> obfuscate)
        {
            return token =>
            {
                var strValue = obfuscate(token);
                try
                {
                    // success, pii value is a json object string (e.g. { "id": secret-value } )
                    return JsonConvert.DeserializeObject(strValue) as JToken;
                }
                catch
                {
                    // failed, pii value is not a json object (e.g. "secret-value")
                    return new JValue(strValue);
                }
            };
        }
    }
}
