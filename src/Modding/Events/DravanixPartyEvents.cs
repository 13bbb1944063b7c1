/*
 * Defines the party events raised through the mod event system. Each one is a thin wrapper holding
 * a single payload that is fixed at construction and read-only afterwards: an invite snapshot for
 * a received invite, a full party snapshot for an accepted invite or an update, and only the party
 * id for a decline, a leave or a disband.
 */
using Dravanix.Core.Networking.Models.Party;

namespace Dravanix.Core.Modding.Events
{
    public class DravanixPartyInviteReceivedEvent : DravanixEvent
    {
        public DravanixPartyInviteReceivedEvent(DravanixPartyInviteSnapshot invite)
        {
            Invite = invite;
        }

        public DravanixPartyInviteSnapshot Invite { get; }
    }

    public class DravanixPartyInviteAcceptedEvent : DravanixEvent
    {
        public DravanixPartyInviteAcceptedEvent(DravanixPartySnapshot party)
        {
            Party = party;
        }

        public DravanixPartySnapshot Party { get; }
    }

    /// <summary>
    /// Holds just the id, not a snapshot.
    /// </summary>
    public class DravanixPartyInviteDeclinedEvent : DravanixEvent
    {
        public DravanixPartyInviteDeclinedEvent(string partyId)
        {
            PartyId = partyId;
        }

        public string PartyId { get; }
    }

    public class DravanixPartyUpdatedEvent : DravanixEvent
    {
        public DravanixPartyUpdatedEvent(DravanixPartySnapshot party)
        {
            Party = party;
        }

        public DravanixPartySnapshot Party { get; }
    }

    public class DravanixPartyLeftEvent : DravanixEvent
    {
        public DravanixPartyLeftEvent(string partyId)
        {
            PartyId = partyId;
        }

        public string PartyId { get; }
    }

    /// <summary>
    /// Has the same shape as the left event, so subscribers can tell the two apart only by which
    /// event type they subscribe to.
    /// </summary>
    public class DravanixPartyDisbandedEvent : DravanixEvent
    {
        public DravanixPartyDisbandedEvent(string partyId)
        {
            PartyId = partyId;
        }

        public string PartyId { get; }
    }
}
