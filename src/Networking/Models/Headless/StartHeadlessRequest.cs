using EFT;
using EFT.Bots;
using JsonType;
using Newtonsoft.Json;

namespace Dravanix.Core.Networking.Models.Headless
{
    /// <summary>
    /// What a headless client needs to start the party's raid; the types are those of the RaidSettings
    /// members the values come from.
    /// </summary>
    public class StartHeadlessRequest
    {
        [JsonProperty("headlessSessionID")]
        public string HeadlessSessionID { get; set; }

        [JsonProperty("time")]
        public EDateTime Time { get; set; }

        [JsonProperty("locationId")]
        public string LocationId { get; set; }

        [JsonProperty("spawnPlace")]
        public EPlayersSpawnPlace SpawnPlace { get; set; }

        [JsonProperty("metabolismDisabled")]
        public bool MetabolismDisabled { get; set; }

        [JsonProperty("botSettings")]
        public BotControllerSettings BotSettings { get; set; }

        [JsonProperty("side")]
        public ESideType Side { get; set; }

        [JsonProperty("timeAndWeatherSettings")]
        public TimeAndWeatherSettings TimeAndWeatherSettings { get; set; }

        [JsonProperty("wavesSettings")]
        public WavesSettings WavesSettings { get; set; }

        [JsonProperty("customRaidSettings")]
        public CustomRaidSettings CustomRaidSettings { get; set; }

        [JsonProperty("useEvent")]
        public bool UseEvent { get; set; }
    }

    /// <summary>
    /// The plug-in's own raid options sent with a headless start (none are set by this build).
    /// </summary>
    public class CustomRaidSettings
    {
    }

    /// <summary>
    /// A free headless client as listed by the server.
    /// </summary>
    public class AvailableHeadlessClientsRequest
    {
        [JsonProperty("headlessSessionID")]
        public string HeadlessSessionID { get; set; }

        [JsonProperty("alias")]
        public string Alias { get; set; }
    }
}
