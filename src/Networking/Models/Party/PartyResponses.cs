/*
 * PartyStateResponse answers the party-state GET, and PartyActionResponse answers each party POST
 * with a success flag, an error text and the resulting party.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Dravanix.Core.Networking.Models.Party
{
    public class PartyStateResponse
    {
        [JsonProperty("party")]
        public DravanixPartySnapshot Party { get; set; }

        [JsonProperty("pendingInvites")]
        public List<DravanixPartyInviteSnapshot> PendingInvites { get; set; }
    }

    public class PartyActionResponse
    {
        /// <summary>
        /// False when the server refused the action; Error then carries its text.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("party")]
        public DravanixPartySnapshot Party { get; set; }
    }
}
