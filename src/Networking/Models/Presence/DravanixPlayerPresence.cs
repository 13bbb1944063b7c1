using Newtonsoft.Json;

namespace Dravanix.Core.Networking.Models.Presence
{
    /// <summary>
    /// One online player as listed by the server's presence system.
    /// </summary>
    public class DravanixPlayerPresence
    {
        [JsonProperty("accountId")]
        public string AccountId { get; set; }

        [JsonProperty("nickname")]
        public string Nickname { get; set; }
    }
}
