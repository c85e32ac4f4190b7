// Stand-in for the bot schema assembly's activity types (the real package cannot be restored here):
// only the members the project and its example use.
using Newtonsoft.Json;

namespace Microsoft.Bot.Schema
{
    public interface IActivity
    {
        string Type { get; set; }
    }

    public class Activity : IActivity
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
