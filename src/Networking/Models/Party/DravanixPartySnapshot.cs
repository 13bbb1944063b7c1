/*
 * Party state as the server sends it. PartyStateResponse and PartyActionResponse embed a
 * DravanixPartySnapshot, and PartyStateResponse also lists DravanixPartyInviteSnapshot entries.
 * Each property is bound to its wire key through JsonProperty, so renaming a C# property does not
 * change the format. A key missing from the JSON leaves its property at the default: null for
 * strings, lists and nested objects, and false or 0 otherwise.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dravanix.Core.Networking.Models.Party
{
    /// <summary>
    /// The server's persistent party as sent over HTTP and the websocket (camelCase wire keys).
    /// </summary>
    public class DravanixPartySnapshot
    {
        [JsonProperty("partyId")]
        public string PartyId { get; set; }

        [JsonProperty("leaderSessionId")]
        public string LeaderSessionId { get; set; }

        /// <summary>
        /// Null when the key is absent, so readers must handle a missing list as well as an empty
        /// one.
        /// </summary>
        [JsonProperty("members")]
        public List<DravanixPartyMemberSnapshot> Members { get; set; }

        /// <summary>
        /// Null when the payload carries no raid preparation.
        /// </summary>
        [JsonProperty("raidPreparation")]
        public DravanixPartyRaidPreparationSnapshot RaidPreparation { get; set; }
    }

    /// <summary>
    /// One party member; the session, account and profile ids are kept as separate strings.
    /// </summary>
    public class DravanixPartyMemberSnapshot
    {
        [JsonProperty("sessionId")]
        public string SessionId { get; set; }

        [JsonProperty("accountId")]
        public string AccountId { get; set; }

        /// <summary>
        /// The same kind of id that JoinMatch posts as profileId.
        /// </summary>
        [JsonProperty("profileId")]
        public string ProfileId { get; set; }

        [JsonProperty("nickname")]
        public string Nickname { get; set; }

        [JsonProperty("level")]
        public int Level { get; set; }

        /// <summary>An EPlayerSide name.</summary>
        [JsonProperty("side")]
        public string Side { get; set; }

        [JsonProperty("gameVersion")]
        public string GameVersion { get; set; }

        /// <summary>EMemberCategory names.</summary>
        [JsonProperty("memberCategory")]
        public string MemberCategory { get; set; }

        /// <summary>
        /// Kept as a name string alongside MemberCategory, like the other enum-valued fields in
        /// these snapshots.
        /// </summary>
        [JsonProperty("selectedMemberCategory")]
        public string SelectedMemberCategory { get; set; }

        [JsonProperty("isLeader")]
        public bool IsLeader { get; set; }

        [JsonProperty("isReady")]
        public bool IsReady { get; set; }

        [JsonProperty("connected")]
        public bool Connected { get; set; }

        /// <summary>Base64 of a NetDataWriter.PutProfile payload, or empty.</summary>
        [JsonProperty("visualRepresentation")]
        public string VisualRepresentation { get; set; }

        /// <summary>
        /// The value posted by SetPartyReady and UpdatePartyReadyPortrait as readyPortrait.
        /// </summary>
        [JsonProperty("readyPortrait")]
        public string ReadyPortrait { get; set; }
    }

    /// <summary>
    /// A pending invite; its PartyId is the argument for AcceptPartyInvite or DeclinePartyInvite.
    /// </summary>
    public class DravanixPartyInviteSnapshot
    {
        [JsonProperty("partyId")]
        public string PartyId { get; set; }

        [JsonProperty("inviterSessionId")]
        public string InviterSessionId { get; set; }

        [JsonProperty("inviterNickname")]
        public string InviterNickname { get; set; }
    }

    /// <summary>
    /// The raid being prepared; Side and Time travel as enum names, not numbers.
    /// </summary>
    public class DravanixPartyRaidPreparationSnapshot
    {
        /// <summary>
        /// An int; BeginPartyRaidLaunch posts an int revision of the same name back with the
        /// launch.
        /// </summary>
        [JsonProperty("revision")]
        public int Revision { get; set; }

        [JsonProperty("locationId")]
        public string LocationId { get; set; }

        /// <summary>An ESideType name.</summary>
        [JsonProperty("side")]
        public string Side { get; set; }

        /// <summary>An EDateTime name.</summary>
        [JsonProperty("time")]
        public string Time { get; set; }
    }
}
