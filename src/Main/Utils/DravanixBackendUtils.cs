using Dravanix.Core.Networking.Models.Headless;
using EFT;
using EFT.UI.Matchmaker;

namespace Dravanix.Core.Main.Utils
{
    /// <summary>Client state shared between the patches and bridges.</summary>
    internal static class DravanixBackendUtils
    {
        /// <summary>True on a dedicated headless client, which has no UI.</summary>
        public static bool IsHeadless { get; }

        /// <summary>True while this client is the one that asked a headless client for a raid.</summary>
        public static bool IsHeadlessRequester { get; set; }

        public static bool IsScav { get; set; }

        public static RaidSettings CachedRaidSettings { get; set; }

        public static CustomRaidSettings CustomRaidSettings { get; set; }

        /// <summary>The group rows shown by the native group panel; one shared instance.</summary>
        public static GClass1628<GroupPlayerViewModelClass> GroupPlayers { get; } = new();

        public static MatchMakerGroupPreview MatchMakerGroupPreview { get; set; }

        public static MatchMakerAcceptScreen MatchMakerAcceptScreenInstance { get; set; }

        /// <summary>The live local profile, or null.</summary>
        public static Profile Profile { get; set; }
    }
}
