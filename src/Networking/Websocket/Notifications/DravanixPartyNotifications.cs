/*
 * Payload shapes for party notifications that arrive over the websocket, read by Newtonsoft.Json.
 * Each JsonProperty string is the exact JSON key, so a C# field can be renamed, but the attribute
 * text must keep matching the incoming key.
 */
using Dravanix.Core.Networking.Models.Party;
using Newtonsoft.Json;

namespace Dravanix.Core.Networking.Websocket.Notifications;

public sealed class PartyInviteReceivedNotification
{
    /// <summary>
    /// Carries the invite itself and a snapshot of the party it leads to.
    /// </summary>
    [JsonProperty("invite")]
    public DravanixPartyInviteSnapshot Invite;

    [JsonProperty("party")]
    public DravanixPartySnapshot Party;
}

public sealed class PartyInviteDeclinedNotification
{
    [JsonProperty("partyId")]
    public string PartyId;

    [JsonProperty("declinerSessionId")]
    public string DeclinerSessionId;

    [JsonProperty("declinerNickname")]
    public string DeclinerNickname;
}

public sealed class PartyStateChangedNotification
{
    [JsonProperty("party")]
    public DravanixPartySnapshot Party;
}

public sealed class PartyDisbandedNotification
{
    [JsonProperty("partyId")]
    public string PartyId;

    [JsonProperty("reason")]
    public string Reason;
}

public sealed class PartyRaidPreparationStartedNotification
{
    [JsonProperty("party")]
    public DravanixPartySnapshot Party;
}

public sealed class PartyRaidLaunchReadyNotification
{
    [JsonProperty("matchId")]
    public string MatchId;

    /// <summary>
    /// A plain int, so a payload without "revision" leaves it at 0.
    /// </summary>
    [JsonProperty("revision")]
    public int Revision;
}
