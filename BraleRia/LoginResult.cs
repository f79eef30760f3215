/*
 * Holds a deserialized login response: a success flag and a key string.
 */
using Newtonsoft.Json;

namespace BraleRia
{
    public class LoginResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("key")]
        public string Key { get; set; } = "";
    }
}
