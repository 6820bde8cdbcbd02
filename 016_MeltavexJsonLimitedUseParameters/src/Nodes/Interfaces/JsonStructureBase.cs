using Newtonsoft.Json;

namespace Meltavex.Json.Nodes.Interfaces
{
    /// <summary>
    /// Base of the JSON structures carried by limited-use tokens (parameters roots and their nodes).
    /// </summary>
    public abstract class JsonStructureBase
    {
        /// <summary>
        /// Deserializes <paramref name="json"/> into a new <typeparamref name="T"/>. Properties marked
        /// [JsonProperty(Required = ...)] are enforced; a missing or invalid one throws JsonException.
        /// </summary>
        protected static T DeserializeFromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
