/*
 * Exercises the party manager of the local session against the other session, which s.Other plays
 * by posting requests and reading pushes and server state. The tests cover creating parties,
 * inviting, receiving, declining and accepting invites, transferring leadership, kicking,
 * disbanding, leaving, and the failure paths. Each test waits for the manager's asynchronous state
 * or for a push to the other session. It then checks CurrentParty, PendingInvites,
 * LastStatusMessage, the recorded events and warnings, and the server's state. FormParty builds
 * the two-member party used by the later tests here and by the main-menu tests.
 */
using System;
using System.Linq;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Models.Party;
using Newtonsoft.Json.Linq;
using Xunit;
using static Dravanix.Core.Tests.PartyStandIn;

namespace Dravanix.Core.Tests
{
    /// <summary>The party manager's jobs over real HTTP and websockets against the server stand-in.</summary>
    public class PartyManagerTests
    {
        [Fact]
        public void LeaderCreatesPartyInvitesBySessionAndAccountIdAndHearsTheDecline()
        {
            using PartyStandIn s = new(A);
            // With no party, CreateParty makes a one-member party led by A.
            s.Manager.CreateParty();
            Wait(() => s.Manager.CurrentParty != null);
            string partyId = s.Manager.CurrentParty.PartyId;
            // A state push may follow the answer, so only the party summary is certain.
            Assert.EndsWith(": 1 member(s). Leader=Alder (session-a); LocalRole=Leader; Ready=0/1; Preparation=none.", s.Manager.LastStatusMessage);

            // Invite by session id; the push to the other session carries this party's id and A's
            // nickname.
            s.Manager.Invite(B);
            JToken invite = s.Other.Next("partyInviteReceived")["invite"];
            Assert.Equal(partyId, (string)invite["partyId"]);
            Assert.Equal("Alder", (string)invite["inviterNickname"]);

            string nativeCallbackArgument = null;
            // The callback gets back the account id that was invited, once the invite has gone
            // out.
            s.Manager.InviteByAccountId(AccountB, (Action<string>)(id => nativeCallbackArgument = id));
            Assert.Equal(partyId, (string)s.Other.Next("partyInviteReceived")["invite"]["partyId"]);
            Wait(() => nativeCallbackArgument != null);
            Assert.Equal(AccountB, nativeCallbackArgument);

            s.Other.Post("party/decline", new { partyId });
            Wait(() => s.Manager.LastStatusMessage == "Birch declined the party invite.");
            // The whole flow, decline included, left no event record on the inviting side, only
            // the status message.
            Assert.Empty(Events);
        }

        [Fact]
        public void InviteeReceivesDeclinesThenAcceptsAndBothSeeTheSameParty()
        {
            using PartyStandIn s = new(B);
            // The other session creates the party first, so every invite below is for this
            // existing party.
            string partyId = (string)s.Other.Post("party/create")["party"]["partyId"];
            s.Other.Post("party/invite", new { targetSessionId = B });
            Wait(() => s.Manager.PendingInvites.Length == 1);
            Assert.Equal(partyId, s.Manager.PendingInvites[0].PartyId);
            Assert.Equal("Party invite received from Alder.", s.Manager.LastStatusMessage);

            bool declined = false;
            // Declining clears the pending invite locally and tells the other session that B
            // declined.
            s.Manager.DeclineInvite(partyId, () => declined = true);
            Wait(() => declined);
            Assert.Empty(s.Manager.PendingInvites);
            Assert.Equal("Birch", (string)s.Other.Next("partyInviteDeclined")["declinerNickname"]);

            // The same party can invite B again after the decline.
            s.Other.Post("party/invite", new { targetSessionId = B });
            Wait(() => s.Manager.PendingInvites.Length == 1);
            bool accepted = false;
            s.Manager.AcceptInvite(partyId, () => accepted = true);
            // The accept callback together with the Updated record means the joined party's state
            // has arrived.
            Wait(() => accepted && Raised("Updated:" + partyId));
            Assert.Empty(s.Manager.PendingInvites);
            Assert.EndsWith(": 2 member(s). Leader=Alder (session-a); LocalRole=Follower; Ready=0/2; Preparation=none.", s.Manager.LastStatusMessage);

            DravanixPartySnapshot mine = s.Manager.CurrentParty;
            // B's snapshot must match what the other session was pushed: the same leader, the same
            // members in order, all connected.
            JToken theirs = s.Other.Next("partyStateChanged")["party"];
            Assert.Equal(partyId, mine.PartyId);
            Assert.Equal((string)theirs["leaderSessionId"], mine.LeaderSessionId);
            Assert.Equal(theirs["members"].Select(m => (string)m["sessionId"]), mine.Members.Select(m => m.SessionId));
            Assert.Equal(new[] { "Alder", "Birch" }, mine.Members.Select(m => m.Nickname));
            Assert.True(mine.Members.All(m => m.Connected));
            // The first three records follow the invite, decline and re-invite order; the accept
            // record only has to appear somewhere.
            Assert.Equal(new[] { "InviteReceived:", "InviteDeclined:", "InviteReceived:" }.Select(e => e + partyId), Events.Take(3));
            Assert.Contains("InviteAccepted:" + partyId, Events);
        }

        [Fact]
        public void LeaderTransfersLeadershipThenItsInviteToAMemberIsRefusedLocally()
        {
            using PartyStandIn s = new(A);
            string partyId = FormParty(s, pluginLeads: true);

            // After the transfer, the local side must show B as leader and itself as follower, and
            // the server must agree.
            s.Manager.TransferLeadership(B);
            Wait(() => s.Manager.CurrentParty.LeaderSessionId == B && Raised("Updated:" + partyId));
            Assert.Contains("2 member(s). Leader=Birch (session-b); LocalRole=Follower;", s.Manager.LastStatusMessage);
            Assert.Equal(B, (string)s.Other.State()["party"]["leaderSessionId"]);

            // A is now a follower and B is already a member, so the invite is refused at once with
            // a status and, later, a warning.
            s.Manager.Invite(B);
            Assert.Equal("Cannot invite that player from the current party state.", s.Manager.LastStatusMessage);
            Wait(() => Warned("Cannot invite that player from the current party state."));
            string failure = null;
            // Checked without waiting, so the refusal reaches the failure callback synchronously.
            s.Manager.KickMember(B, null, message => failure = message);
            Assert.Equal("Only the party leader can remove a valid member.", failure);
            Assert.Equal(2, s.Other.State()["party"]["members"].Count());
        }

        [Fact]
        public void NewLeaderKicksTheOldOne()
        {
            using PartyStandIn s = new(B);
            // The other session leads; the transfer to B makes the plug-in's session leader.
            string partyId = FormParty(s, pluginLeads: false);
            s.Other.Post("party/transfer", new { targetSessionId = B });
            Wait(() => s.Manager.IsLocalLeader);

            bool kicked = false;
            // Kicking A leaves B alone; the other session is told its party was disbanded and then
            // has none.
            s.Manager.KickMember(A, () => kicked = true);
            Wait(() => kicked && s.Manager.CurrentParty.Members.Count == 1);
            Assert.EndsWith(": 1 member(s). Leader=Birch (session-b); LocalRole=Leader; Ready=0/1; Preparation=none.", s.Manager.LastStatusMessage);
            Assert.Equal(partyId, (string)s.Other.Next("partyDisbanded")["partyId"]);
            Assert.Equal(JTokenType.Null, s.Other.State()["party"].Type);
        }

        [Fact]
        public void LeaderDisbandsAndTheMembersCacheClears()
        {
            using PartyStandIn s = new(A);
            string partyId = FormParty(s, pluginLeads: false);

            // The other session is the leader here, so its disband ends the party for both.
            s.Other.Post("party/disband");
            Wait(() => s.Manager.CurrentParty == null && Raised("Disbanded:" + partyId));
            Assert.Equal("Party disbanded.", s.Manager.LastStatusMessage);

            // A party that had only invited the plug-in is disbanded: the plug-in's own party stays, on the screens too.
            string inviting = (string)s.Other.Post("party/create")["party"]["partyId"];
            s.Other.Post("party/invite", new { targetSessionId = A });
            Wait(() => s.Manager.PendingInvites.Length == 1);
            // Created while an invite is pending; the wait on GroupPlayers shows the screens got
            // the new party's single row.
            s.Manager.CreateParty();
            Wait(() => s.Manager.CurrentParty != null && DravanixBackendUtils.GroupPlayers.Count == 1);
            s.Other.Post("party/disband");
            Wait(() => Raised("Disbanded:" + inviting));
            // Extra frames give a wrong clearing caused by the disband push time to show.
            Pump(100);
            Assert.Empty(s.Manager.PendingInvites);
            Assert.NotNull(s.Manager.CurrentParty);
            Assert.Single(DravanixBackendUtils.GroupPlayers);
        }

        [Fact]
        public void MemberLeaves()
        {
            using PartyStandIn s = new(A);
            string partyId = FormParty(s, pluginLeads: false);

            bool left = false;
            s.Manager.LeaveParty(() => left = true);
            Wait(() => left);
            Assert.Null(s.Manager.CurrentParty);
            Assert.Equal("Party action completed: leave party.", s.Manager.LastStatusMessage);
            Assert.Contains("Left:" + partyId, Events);
            // The other session's party remains, with only its own member.
            Assert.Single(s.Other.State()["party"]["members"]);
        }

        [Fact]
        public void EmptyAccountIdAndRefusedActionTakeTheFailurePath()
        {
            using PartyStandIn s = new(A);
            // A blank account id fails before any request, setting the status at once and raising
            // the warning later.
            s.Manager.InviteByAccountId(" ");
            Assert.Equal("Cannot invite that friend: EFT supplied an empty account ID.", s.Manager.LastStatusMessage);
            Wait(() => Warned("Cannot invite that friend: EFT supplied an empty account ID."));

            string failure = null;
            // Accepting an unknown party fails on the server; the failure callback gets the
            // reason, and the status prefixes it.
            s.Manager.AcceptInvite("no-such-party", null, message => failure = message);
            Wait(() => failure != null && Warned("That party invite is no longer available."));
            Assert.Equal("That party invite is no longer available.", failure);
            Assert.Equal("Could not accept party invite: That party invite is no longer available.", s.Manager.LastStatusMessage);
            Assert.Null(s.Manager.CurrentParty);
        }

        /// <summary>A two-member party of the plug-in's session and the other one; returns its id.</summary>
        internal static string FormParty(PartyStandIn s, bool pluginLeads)
        {
            // The other session is whichever of A and B the manager is not.
            string other = s.Manager.LocalSessionId == A ? B : A;
            // When the plug-in leads, its Invite creates the party and the other session accepts;
            // otherwise the other session invites and the plug-in accepts its pending invite.
            if (pluginLeads)
            {
                s.Manager.Invite(other);
                string partyId = (string)s.Other.Next("partyInviteReceived")["invite"]["partyId"];
                // The invite's answer (one member) must land before the accept's push (two), or it overwrites it.
                Wait(() => s.Manager.CurrentParty != null);
                s.Other.Post("party/accept", new { partyId });
            }
            else
            {
                s.Other.Post("party/invite", new { targetSessionId = s.Manager.LocalSessionId });
                Wait(() => s.Manager.PendingInvites.Length == 1);
                // The only pending invite is the one just sent, so index 0 is safe once the wait
                // above has passed.
                s.Manager.AcceptInvite(s.Manager.PendingInvites[0].PartyId);
            }

            // Both paths are done once the manager sees two members.
            Wait(() => s.Manager.CurrentParty?.Members.Count == 2);
            // Records from forming are cleared, so callers' event checks start from this point.
            ClearRecords();
            return s.Manager.CurrentParty.PartyId;
        }
    }
}
