/*
 * Wraps each /dravanix/ HTTP route in a typed static method that shares the private Get and Post
 * helpers. A request body is an anonymous object whose member names become the JSON keys, and the
 * response text is deserialized straight into the method's return type. Every method except
 * GetPartyInviteEligibleAccountIdsAsync runs its request on the calling thread. No method catches
 * anything, so request and parse errors reach the caller, as MatchMakerUIScript.JoinMatch and
 * MainMenuUIScript.UpdatePresence expect.
 */
using System.Threading.Tasks;
using Dravanix.Core.Networking.Models.Headless;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Models.Presence;
using Newtonsoft.Json;
using SPT.Common.Http;

namespace Dravanix.Core.Networking.Http
{
    /// <summary>
    /// Synchronous calls to the server's /dravanix/ routes; callers run them off the main thread.
    /// </summary>
    internal static class DravanixRequestHandler
    {
        /// <summary>
        /// Returns the current party and the invites waiting for the local session, as a
        /// PartyStateResponse.
        /// </summary>
        public static PartyStateResponse GetPartyState() => Get<PartyStateResponse>("/dravanix/party/state");

        /// <summary>
        /// Every party action answers with a PartyActionResponse whose Success and Error report the
        /// outcome.
        /// </summary>
        public static PartyActionResponse CreateParty() => Post<PartyActionResponse>("/dravanix/party/create");

        /// <summary>
        /// The anonymous member name is the wire key, so this posts {"targetSessionId":"..."};
        /// renaming the parameter renames the key.
        /// </summary>
        public static PartyActionResponse InviteToParty(string targetSessionId) => Post<PartyActionResponse>("/dravanix/party/invite", new { targetSessionId });

        public static PartyActionResponse InviteToPartyByAccountId(string accountId) => Post<PartyActionResponse>("/dravanix/party/invite-account", new { accountId });

        /// <summary>
        /// partyId comes from a DravanixPartyInviteSnapshot, and the same key is used by
        /// DeclinePartyInvite.
        /// </summary>
        public static PartyActionResponse AcceptPartyInvite(string partyId) => Post<PartyActionResponse>("/dravanix/party/accept", new { partyId });

        public static PartyActionResponse DeclinePartyInvite(string partyId) => Post<PartyActionResponse>("/dravanix/party/decline", new { partyId });

        /// <summary>
        /// Without a body, Post sends an empty JSON object "{}" rather than no body.
        /// </summary>
        public static PartyActionResponse LeaveParty() => Post<PartyActionResponse>("/dravanix/party/leave");

        public static PartyActionResponse DisbandParty() => Post<PartyActionResponse>("/dravanix/party/disband");

        public static PartyActionResponse KickPartyMember(string targetSessionId) => Post<PartyActionResponse>("/dravanix/party/kick", new { targetSessionId });

        public static PartyActionResponse TransferPartyLeadership(string targetSessionId) => Post<PartyActionResponse>("/dravanix/party/transfer", new { targetSessionId });

        /// <summary>
        /// The party snapshot reports side and time as enum names (ESideType, EDateTime), so these
        /// strings travel in that form.
        /// </summary>
        public static PartyActionResponse BeginPartyRaidPreparation(string locationId, string headlessLocationId, string side, string time)
            => Post<PartyActionResponse>("/dravanix/party/raid/prepare", new { locationId, headlessLocationId, side, time });

        public static PartyActionResponse SetPartyReady(bool ready, string visualRepresentation, string readyPortrait)
            => Post<PartyActionResponse>("/dravanix/party/ready", new { ready, visualRepresentation, readyPortrait });

        public static PartyActionResponse UpdatePartyReadyPortrait(string readyPortrait) => Post<PartyActionResponse>("/dravanix/party/portrait", new { readyPortrait });

        /// <summary>
        /// The body nests the whole StartHeadlessRequest under "request", serialized with its own
        /// JsonProperty keys, for example {"revision":3,"request":{"headlessSessionID":...}}.
        /// </summary>
        public static PartyActionResponse BeginPartyRaidLaunch(int revision, StartHeadlessRequest request)
            => Post<PartyActionResponse>("/dravanix/party/raid/launch", new { revision, request });

        /// <summary>
        /// matchId is the id named in a launch-ready or headless-ready notification.
        /// </summary>
        public static PartyActionResponse ConfirmPartyRaidLaunchReady(string matchId) => Post<PartyActionResponse>("/dravanix/party/raid/launch-ready", new { matchId });

        public static PartyActionResponse CancelPartyRaidPreparation() => Post<PartyActionResponse>("/dravanix/party/raid/cancel");

        public static PartyActionResponse UpdatePartyPresentation(string visualRepresentation, bool visible)
            => Post<PartyActionResponse>("/dravanix/party/presentation", new { visualRepresentation, visible });

        /// <summary>
        /// This is the only call here that runs its request on the thread pool; an error surfaces
        /// when the returned task is awaited.
        /// </summary>
        public static Task<string[]> GetPartyInviteEligibleAccountIdsAsync() => Task.Run(() => Get<string[]>("/dravanix/party/eligible"));

        public static AvailableHeadlessClientsRequest[] GetAvailableHeadlesses() => Get<AvailableHeadlessClientsRequest[]>("/dravanix/headless/available");

        /// <summary>Posts the local presence; the server answers with every online player.</summary>
        public static DravanixPlayerPresence[] UpdatePresence(string presence) => Post<DravanixPlayerPresence[]>("/dravanix/presence", new { presence });

        /// <summary>
        /// Used by MatchMakerUIScript.JoinMatch, which treats a null response the same as Success
        /// false.
        /// </summary>
        public static PartyActionResponse JoinMatch(string profileId, string matchId) => Post<PartyActionResponse>("/dravanix/match/join", new { profileId, matchId });

        /// <summary>
        /// GetJson returns the raw response text, which Newtonsoft then maps onto T.
        /// </summary>
        private static T Get<T>(string path) => JsonConvert.DeserializeObject<T>(RequestHandler.GetJson(path));

        /// <summary>
        /// A null body becomes an empty anonymous object, so the server always receives a JSON
        /// object.
        /// </summary>
        private static T Post<T>(string path, object body = null)
            => JsonConvert.DeserializeObject<T>(RequestHandler.PostJson(path, JsonConvert.SerializeObject(body ?? new { })));
    }
}
