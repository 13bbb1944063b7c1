/*
 * Drives the game's main menu, group panel, invite window and context menu for one local session,
 * A or B, and checks that party actions go through the plug-in's manager to the party server. They
 * must not run the game's own handlers. Each test opens a PartyStandIn for the local session,
 * usually with a MenuScene for the same session. It then acts through the game's entry points:
 * method_9, button clicks, SendInvite and the session's group calls. Meanwhile s.Other plays the
 * other session by posting requests and reading its pushes and the server's state. Results arrive
 * asynchronously, so tests poll with Wait or run frames with Pump before asserting. FormParty and
 * RefreshEligibility supply the usual preconditions: a two-member party and a refreshed
 * friend-eligibility cache.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ChatShared;
using Comfort.Common;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Custom;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using EFT;
using EFT.UI;
using EFT.UI.InventoryScreen;
using Newtonsoft.Json.Linq;
using UI.Matchmaker.Group;
using Xunit;
using static Dravanix.Core.Tests.PartyStandIn;

namespace Dravanix.Core.Tests
{
    /// <summary>The party in the game's main menu (issue 4), through the patched game methods, two sessions on the server stand-in.</summary>
    public class MainMenuTests
    {
        /// <summary>
        /// Warning expected when a native invite targets an account that is not an eligible friend;
        /// the gate test expects it twice, once per native path.
        /// </summary>
        private const string IneligibleMessage = "That player is no longer on your friends list.";

        /// <summary>
        /// A static member read through the type, so every test and scene reads the same party rows
        /// that the plug-in fills for the game's screens.
        /// </summary>
        private static GClass1628<GroupPlayerViewModelClass> Rows => DravanixBackendUtils.GroupPlayers;

        [Fact]
        public void MenuShownReportsPresencePublishesLooksResyncsAndShowsTheDeferredInvite()
        {
            using PartyStandIn s = new(B);
            // The other session creates a party by inviting B; its response carries the party id
            // that B's invite record must match.
            string partyId = (string)s.Other.Post("party/invite", new { targetSessionId = B })["party"]["partyId"];
            // The invite is pending before any menu exists, so the menu code has to hold it until
            // the menu is shown.
            Wait(() => Raised("InviteReceived:" + partyId));

            using MenuScene menu = new(B);
            // Cleared so the assertion below proves that showing the menu republishes the scene's
            // profile.
            DravanixBackendUtils.Profile = null;
            // With true the invite window stays hidden; only the call with false brings up the
            // held invite.
            menu.Menu.method_9(true);
            Assert.False(menu.Prompt.gameObject.activeSelf);
            menu.Menu.method_9(false);
            Assert.True(menu.Prompt.gameObject.activeSelf);
            Assert.Equal(partyId, menu.Prompt.gclass1413_0.Id);
            Assert.Same(menu.Profile, DravanixBackendUtils.Profile);
            // Showing the menu also reports B as IN_MENU, read from the next presence push the
            // other session receives.
            Assert.Equal("IN_MENU", PresenceOf(s.Other.Next("presence"), AccountB));
            // The menu also triggers a resync, which ends with this status message.
            Wait(() => s.Manager.LastStatusMessage == "Party state synchronized.");

            // Accepting through the window's own button joins the party; the wait then needs B's
            // member entry on the server to carry a non-empty look.
            menu.Prompt.AcceptButton.OnClick.Invoke();
            Wait(() => s.Manager.CurrentParty != null && !string.IsNullOrEmpty(Looks(s, B)));
            // Decode turns the published visualRepresentation back into a Profile whose id,
            // nickname and level must be those MenuScene gave B (profile-b, level 20).
            Profile published = Decode(Looks(s, B));
            Assert.Equal(("profile-b", "Birch", 20), (published.Id, published.Info.Nickname, published.Info.Level));
        }

        [Fact]
        public void GroupPanelShowsThePartyLeaderFirstAndTheGroupGettersAnswerFromIt()
        {
            using PartyStandIn s = new(B);
            using MenuScene menu = new(B);
            MatchmakerPlayerControllerClass c = menu.Matchmaker;
            // A native row in the controller's own list shows later that GroupPlayers answers from
            // the party rows while in a party, and from this list after leaving.
            c.gclass1628_0.Add(new GroupPlayerViewModelClass(new GroupPlayerDataClass { AccountId = AccountB }));
            string partyId = PartyManagerTests.FormParty(s, pluginLeads: false);
            // A formed and led the party; this transfer makes the plug-in's session B the leader,
            // while A stays the first member.
            s.Other.Post("party/transfer", new { targetSessionId = B });
            // A's published look carries level 33, so the wait below knows A's row was rebuilt
            // from it.
            s.Other.Post("party/presentation", new { visualRepresentation = Encode(new Profile { Id = "profile-a", AccountId = AccountA, Info = { Nickname = "Alder", Level = 33 } }) });
            Wait(() => s.Manager.IsLocalLeader && Rows.Count == 2 && Rows[1].GroupPlayerDataClass.Info.Level == 33);

            // Nulled so the assertions prove that opening the group panel hands the party rows to
            // the info panel.
            menu.InfoPanel.gclass1628_0 = null;
            menu.Panel.Show(c, menu.Social);
            Wait(() => s.Manager.LastStatusMessage.StartsWith("Party synchronized"));
            // Rows as nickname:level:IsLeader; the leader B (level 20) comes first although A was
            // the party's first member.
            Assert.Equal(new[] { "Birch:20:True", "Alder:33:False" }, Rows.Select(r => $"{r.GroupPlayerDataClass.Info.Nickname}:{r.GroupPlayerDataClass.Info.Level}:{r.GroupPlayerDataClass.IsLeader}"));
            Assert.Same(Rows, menu.InfoPanel.gclass1628_0);
            Assert.Same(menu.Profile, menu.InfoPanel.profile_0);
            Assert.Same(Rows, c.GroupPlayers);
            Assert.Equal(partyId, c.GroupId);
            // IsInGroup finds A by its profile id here; an id with no mapping is not in the group.
            Assert.True(c.IsMeInGroup && c.IsLeader && !c.GroupIsFull && c.IsInGroup("profile-a"));
            Assert.False(c.IsInGroup("unknown-aid"));
            // In a party the panel's in-raid button is neither visible nor interactable.
            Assert.False(menu.Panel.CanShowInRaidButton);
            Assert.False(menu.Panel._inRaidButton.gameObject.activeSelf || menu.Panel._inRaidButton.interactable);

            // After leaving, the rows empty, the getters fall back to the controller's own list
            // and the group id is gone.
            s.Manager.LeaveParty();
            Wait(() => Rows.Count == 0);
            Assert.Same(c.gclass1628_0, c.GroupPlayers);
            Assert.Null(c.GroupId);
            Assert.False(c.IsMeInGroup);
        }

        [Fact]
        public async Task NativeLeaveDisbandKickAndTransferReachTheServerInsteadOfTheGame()
        {
            using PartyStandIn s = new(A);
            // A bare controller with no scene: its patched group actions still reach the server
            // through the manager.
            MatchmakerPlayerControllerClass c = new();
            GroupPlayerViewModelClass nativeRow = new(new GroupPlayerDataClass { AccountId = AccountB });
            c.gclass1628_0.Add(nativeRow);
            PartyManagerTests.FormParty(s, pluginLeads: true);
            int callbacks = 0;

            // Removing an unmapped account id never calls back, which is why five calls end in
            // three callbacks.
            c.RemovePlayerFromGroup("unknown-aid", () => callbacks++);
            c.TransferLeadership(AccountB, () => callbacks++);
            Wait(() => callbacks >= 1 && !s.Manager.IsLocalLeader);
            Assert.Equal(B, (string)s.Other.State()["party"]["leaderSessionId"]);
            // LeaveGroup returns a Task<bool> that completes true once the server has removed A,
            // leaving only B.
            Task<bool> left = Assert.IsAssignableFrom<Task<bool>>(c.LeaveGroup());
            Wait(() => left.IsCompleted);
            Assert.True(await left);
            Assert.Equal(new[] { B }, s.Other.State()["party"]["members"].Select(m => (string)m["sessionId"]));

            // B leaves its one-member party so that A can form and lead a fresh one.
            s.Other.Post("party/leave");
            PartyManagerTests.FormParty(s, pluginLeads: true);
            // Here the member is named by profile id; removing B leaves A alone, and the other
            // session then has no party.
            c.RemovePlayerFromGroup("profile-b", () => callbacks++);
            Wait(() => callbacks >= 2 && s.Manager.CurrentParty.Members.Count == 1);
            Assert.Equal(JTokenType.Null, s.Other.State()["party"].Type);
            // Disbanding A's now one-member party clears the manager's party.
            c.DisbandGroup(() => callbacks++);
            Wait(() => callbacks >= 3 && s.Manager.CurrentParty == null);
            Assert.Equal(3, callbacks);
            // None of these actions touched the game's own list: it still holds only the original
            // native row.
            Assert.Same(nativeRow, Assert.Single(c.gclass1628_0));
        }

        [Fact]
        public void NativeInvitesAndTheContextMenuFallbackReachTheServerOnce()
        {
            using PartyStandIn s = new(A);
            using MenuScene menu = new(A);
            // method_9(true) and a finished eligibility refresh come first, as in the other
            // native-invite tests.
            menu.Menu.method_9(true);
            RefreshEligibility();
            int callbacks = 0;

            // Of the blank-id invite and the session invite, exactly one invite reaches the other
            // session and exactly one callback arrives.
            menu.Matchmaker.SendInvite(" ", false, () => callbacks++);
            menu.Session.SendGroupInvite(AccountB, false, () => callbacks++);
            string partyId = (string)s.Other.Next("partyInviteReceived")["invite"]["partyId"];
            Wait(() => callbacks == 1);
            // Declining removes the pending invite so that the next one is seen as new.
            s.Other.Post("party/decline", new { partyId });

            // The context menu's native Invite reaches SendInvite: one invite, the fallback stays quiet.
            GroupPlayerDataClass birch = new() { AccountId = AccountB, Id = "profile-b" };
            new ContextInteractionsClass(birch, menu.Matchmaker).ExecuteInteractionInternal(ERaidPlayerButton.Matchmaking_Invite);
            s.Other.Next("partyInviteReceived");
            s.Other.Post("party/decline", new { partyId });
            // 500 ms is past the 250 ms fallback delay, so an empty pending list shows that no
            // second invite followed the decline.
            Pump(500);
            Assert.Empty(s.Other.State()["pendingInvites"]);

            // A context menu without a matchmaker sends nothing itself: the fallback invites 250 ms later.
            new ContextInteractionsClass(birch, null).ExecuteInteractionInternal(ERaidPlayerButton.Matchmaking_Invite);
            // Only the fallback sends this one, so the test waits until it appears as pending on
            // the server.
            Wait(() => s.Other.State()["pendingInvites"].Any(i => (string)i["partyId"] == partyId));

            // Once the menu is hidden the game's own invite runs (its callback at once).
            menu.Menu.gameObject.SetActive(false);
            // With the menu object inactive, the game's own invite runs and calls back
            // synchronously, taking the count to two.
            menu.Matchmaker.SendInvite(AccountB, false, () => callbacks++);
            Assert.Equal(2, callbacks);
            Assert.Empty(NotificationManagerClass.Warnings);
        }

        [Fact]
        public void InviteWindowButtonsAndTheSessionEndpointAnswerThroughTheManager()
        {
            using PartyStandIn s = new(B);
            using MenuScene menu = new(B);
            GroupInviteWindow window = menu.Prompt;
            string partyId = null;
            // Each round: the other session invites B again, and the window must be showing with
            // Accept usable.
            void Invited()
            {
                partyId = (string)s.Other.Post("party/invite", new { targetSessionId = B })["party"]["partyId"];
                Wait(() => window.gameObject.activeSelf && window.AcceptButton.Interactable);
            }

            // Every decline path must reach the other session as a decline by B and hide the
            // window.
            void Declined()
            {
                Assert.Equal("Birch", (string)s.Other.Next("partyInviteDeclined")["declinerNickname"]);
                Wait(() => !window.gameObject.activeSelf);
            }

            Invited();
            // Cancel disables both buttons immediately, before the decline has come back from the
            // server.
            window._cancelButton.OnClick.Invoke();
            Assert.False(window.AcceptButton.Interactable || window._cancelButton.Interactable);
            Declined();
            Invited();
            window.CloseButton.onClick.Invoke();
            Declined();
            Invited();
            int nativeAnswers = 0;
            // Per the final count, only this call, with an id that is not the pending party
            // invite, reaches a handler that calls back.
            menu.Session.AcceptGroupInvite("not-a-party-invite", () => nativeAnswers++); // not the party's: the game's own
            // Declining the party's invite by its id through the session goes to the manager, like
            // the window's buttons.
            menu.Session.DeclineGroupInvite(partyId, () => nativeAnswers++);
            Declined();

            Invited();
            window.AcceptButton.OnClick.Invoke();
            Wait(() => s.Manager.CurrentParty != null && !window.gameObject.activeSelf);
            // Being kicked empties B's party, so that the last invite can be accepted through the
            // session endpoint.
            s.Other.Post("party/kick", new { targetSessionId = B });
            Wait(() => s.Manager.CurrentParty == null);
            Invited();
            // Accepting the party's invite through the session joins it, just as the window's
            // Accept button did.
            menu.Session.AcceptGroupInvite(partyId, () => nativeAnswers++);
            Wait(() => s.Manager.CurrentParty != null && !window.gameObject.activeSelf);
            Assert.Equal(2, s.Other.State()["party"]["members"].Count());
            Assert.Equal(1, nativeAnswers);
        }

        [Fact]
        public void ContextMenuPartyButtonsWithNoPartyAsLeaderAndAsFollower()
        {
            using PartyStandIn s = new(A);
            using MenuScene menu = new(A);
            menu.Menu.method_9(true);
            RefreshEligibility();
            // Enum order fixes the table's columns: one digit per button.
            ERaidPlayerButton[] buttons = Enum.GetValues<ERaidPlayerButton>();
            // The targets are the local account, the other account, and an account with no known
            // mapping.
            ContextInteractionsClass[] targets = new[] { (AccountA, "profile-a"), (AccountB, "profile-b"), ("unknown-aid", "unknown-id") }
                .Select(t => new ContextInteractionsClass(new GroupPlayerDataClass { AccountId = t.Item1, Id = t.Item2 }, menu.Matchmaker)).ToArray();

            // Per target (self, Birch, unmapped): Invite, OpenProfile, RemoveFromGroup, TransferLeadership, CeaseMyself.
            string Table() => string.Join(" ", targets.Select(t => string.Concat(buttons.Select(b =>
            {
                // Each button must be interactive exactly when it is active, so the table only
                // records active flags.
                Assert.Equal(t.IsActive(b), t.IsInteractive(b).Succeed);
                return t.IsActive(b) ? "1" : "0";
            }))));

            // With no party, OpenProfile is active for self and the other account, and Invite only
            // for the other account.
            Assert.Equal("01000 11000 01000", Table());
            PartyManagerTests.FormParty(s, pluginLeads: true);
            // Leading a two-member party: self gains CeaseMyself, the member trades Invite and
            // OpenProfile for Remove and Transfer, and the unmapped target loses everything.
            Assert.Equal("01001 00110 00000", Table());
            s.Manager.TransferLeadership(B);
            Wait(() => !s.Manager.IsLocalLeader);
            // As follower, only the other account's OpenProfile stays active.
            Assert.Equal("01000 00000 00000", Table());
        }

        [Fact]
        public void FriendsRefreshThroughTheCapturedChatAndTheInvitePopupGetsTheFilteredList()
        {
            using PartyStandIn s = new(A);
            using MenuScene menu = new(A);
            menu.Menu.method_9(true);
            FakeChat chat = new() { Friends = [Friend(AccountB, "profile-b", "Birch")] };
            // method_1 captures this chat connection; later refreshes ask it again, so replacing
            // Friends afterwards changes what they get.
            menu.Social.method_1(chat);
            // The new list holds a duplicate of B, a third account, and account "0".
            chat.Friends = [Friend(AccountB, "profile-b", "Birch"), Friend("1003", "profile-c", "Carol"), Friend(AccountB, "profile-b", "Birch"), Friend("0", "profile-g", "Ghost")];
            FriendListInvitePlayerPanel popup = Parts.Child<FriendListInvitePlayerPanel>(menu.Root.transform, "FriendListInvitePlayerPanel");

            popup.Show(menu.Social.FriendsList);
            Wait(() => popup.gclass1628_0 != null);
            // The social list takes all four raw entries; only the popup's list is filtered, down
            // to B.
            Assert.Equal(4, menu.Social.FriendsList.Count);
            Assert.Equal(new[] { "Birch" }, popup.gclass1628_0.Select(f => f.Info.Nickname));
            Pump(300); // the popup's own resyncs land first

            // Forming the party closes the popup; shown again, it offers nobody, because B is now
            // a member.
            PartyManagerTests.FormParty(s, pluginLeads: true);
            Wait(() => !popup.gameObject.activeSelf);
            popup.Show(menu.Social.FriendsList);
            Wait(() => popup.gameObject.activeSelf);
            Assert.Empty(popup.gclass1628_0);
            Pump(300);
        }

        [Fact]
        public void MenuScriptLivesOnTheMenuAndPresenceFollowsTheMenuAndTheStash()
        {
            using PartyStandIn s = new(A);
            using MenuScene menu = new(A);
            menu.Menu.method_9(true);
            menu.Menu.method_9(false);
            // Showing the menu twice still leaves one MainMenuUIScript, the static Instance, and
            // one PartyFoundationUIScript on the menu.
            Assert.Same(MainMenuUIScript.Instance, Assert.Single(menu.Menu.GetComponents<MainMenuUIScript>()));
            Assert.Single(menu.Menu.GetComponents<PartyFoundationUIScript>());
            Assert.Equal("IN_MENU", PresenceOf(s.Other.Next("presence"), AccountA));

            // After GClass3871 is shown with InRaid set, showing the menu again still reports
            // IN_MENU; shown without InRaid, it reports IN_STASH.
            new GClass3871 { InRaid = true }.ShowAction();
            Pump(200);
            menu.Menu.method_9(false);
            Assert.Equal("IN_MENU", PresenceOf(s.Other.Next("presence"), AccountA));
            new GClass3871().ShowAction();
            Assert.Equal("IN_STASH", PresenceOf(s.Other.Next("presence"), AccountA));
            // The presence cache then reports A online and B not online.
            Wait(() => DravanixOnlinePresenceCache.IsOnline(AccountA, null) && !DravanixOnlinePresenceCache.IsOnline(AccountB, "Birch"));
        }

        [Fact]
        public void EligibilityAndMembershipGatesBlockBothNativeInvitePaths()
        {
            using PartyStandIn s = new(A);
            using MenuScene menu = new(A);
            menu.Menu.method_9(true);
            RefreshEligibility();
            PartyManagerTests.FormParty(s, pluginLeads: true);
            int callbacks = 0;

            // Not a friend (warned), then already a member (silent); neither reaches the game or the server.
            foreach (string accountId in new[] { "1003", AccountB })
            {
                menu.Matchmaker.SendInvite(accountId, false, () => callbacks++);
                menu.Session.SendGroupInvite(accountId, false, () => callbacks++);
            }

            // Waits past the 250 ms fallback delay before checking that nothing called back.
            Pump(300);
            Assert.Equal(0, callbacks);
            // One warning per native path for the non-friend; the invites to the existing member
            // add none.
            Assert.Equal(new[] { IneligibleMessage, IneligibleMessage }, NotificationManagerClass.Warnings);
        }

        /// <summary>
        /// Starts the cache refresh and polls until its completion callback has run.
        /// </summary>
        private static void RefreshEligibility()
        {
            bool done = false;
            NativePartyInviteEligibilityCache.RefreshAsync(() => done = true);
            Wait(() => done);
        }

        /// <summary>
        /// Picks one account's presence from a presence push; Single throws if the account is
        /// absent or listed twice.
        /// </summary>
        private static string PresenceOf(JToken online, string accountId) => (string)online.Single(p => (string)p["accountId"] == accountId)["presence"];

        /// <summary>
        /// Returns the session's published look as the server holds it, or null when there is no
        /// party object or no member with that session id.
        /// </summary>
        private static string Looks(PartyStandIn s, string session)
            => s.Other.State()["party"] is JObject party ? (string)party["members"].FirstOrDefault(m => (string)m["sessionId"] == session)?["visualRepresentation"] : null;

        private static UpdatableChatMember Friend(string accountId, string id, string nickname)
            => new() { AccountId = accountId, Id = id, Info = new ChatMemberInfo { Nickname = nickname } };

        /// <summary>The chat server connection: answers with its friends list.</summary>
        private sealed class FakeChat : IChatInteractions
        {
            /// <summary>
            /// Tests replace this array between calls; each GetFriendsList answers synchronously
            /// with whatever array is set at that moment.
            /// </summary>
            public UpdatableChatMember[] Friends = [];

            public void GetFriendsList(Action<Result<GClass1055>> callback) => callback(new Result<GClass1055> { Value = new GClass1055 { Friends = Friends } });
        }
    }
}
