/*
 * Drives the party READY and START flow against a MenuScene of game UI objects and a PartyStandIn.
 * In each test the plug-in is session A as leader or session B as follower, and the raw session
 * plays the other member through HTTP calls such as party/raid/prepare and party/ready. The
 * helpers at the end form the party and open the leader's accept screen, or have the other session
 * publish a preparation so the follower's prompt opens. Assertions read both the plug-in's manager
 * and UI and the server's party state as seen by the other session. Static members of PartyStandIn
 * (A, B, Wait, Pump, Decode, Warned) are imported.
 */
using System.Linq;
using System.Threading;
using Comfort.Common;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Http;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using JsonType;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using static Dravanix.Core.Tests.PartyStandIn;

namespace Dravanix.Core.Tests
{
    /// <summary>The party READY / START screen, the follower's prompt and menu, the launch and the joins.</summary>
    public class ReadyUpTests
    {
        [Fact]
        public void LeaderOpeningTheAcceptScreenPublishesThePreparationAndIsReadyWithItsLooks()
        {
            using PartyStandIn s = new(A);
            using MenuScene g = new(A);
            JToken published = OpenAsLeader(s, g);

            // The first preparation a leader publishes has revision 1, with the settings from the
            // accept screen.
            Assert.Equal("""{"revision":1,"locationId":"bigmap","headlessLocationId":"hl-bigmap","side":"Pmc","time":"CURR"}""", published["raidPreparation"].ToString(Formatting.None));
            // Member 0 in the server's state is the leader; the looks it published decode back to
            // the plug-in's own profile.
            JToken leader = s.Other.State()["party"]["members"][0];
            Assert.True((bool)leader["isReady"]);
            Assert.Equal("profile-a", Decode((string)leader["visualRepresentation"]).Id);
            Assert.Same(g.Screen, DravanixBackendUtils.MatchMakerAcceptScreenInstance);
            Assert.Equal("START", Label(g.Accept));
            Assert.True(g.Accept.Interactable && g.Back.Interactable);
        }

        [Fact]
        public void FollowerAnswersTheReadyPromptAndReadyIsCommittedOnTheLeadersScreen()
        {
            using PartyStandIn s = new(B);
            using MenuScene g = new(B);
            PromptFollower(s, g);
            // The prompt names the leader by nickname, "Alder" from session A's profile.
            Assert.Equal(new[] { "RAID READY", "Alder is ready to start the raid. Are you ready?", "READY", "DECLINE" },
                new[] { g.PromptTitle.text, g.PromptMessage.text, Label(g.PromptAccept), Label(g.PromptCancel) });

            g.PromptAccept.OnClick.Invoke();
            Wait(() => s.Manager.IsLocalReady);
            Assert.False(g.Prompt.gameObject.activeSelf);
            Assert.True(g.Screen.gameObject.activeSelf);
            RaidSettings shown = g.Screen.raidSettings_0;
            // The accept screen shows the game's own RaidSettings object with the leader's
            // published settings copied into it, not a new object.
            Assert.Same(g.Settings, shown);
            Assert.Equal(("bigmap", ESideType.Pmc, EDateTime.CURR, ERaidMode.Online), (shown.LocationId, shown.Side, shown.SelectedDateTime, shown.RaidMode));
            Assert.Equal("READY", Label(g.Accept));
            // A ready follower's button reads READY and cannot be clicked; only the leader has
            // START.
            Assert.False(g.Accept.Interactable);
            // Member 1 in the server's state is the follower, here the plug-in as session B.
            JToken follower = s.Other.State()["party"]["members"][1];
            Assert.True((bool)follower["isReady"]);
            Assert.Equal("profile-b", Decode((string)follower["visualRepresentation"]).Id);
        }

        [Fact]
        public void FollowersMenuIsLockedAndIntoRaidAfterADeclineEntersTheLeadersScreen()
        {
            using PartyStandIn s = new(B);
            using MenuScene g = new(B);
            PartyManagerTests.FormParty(s, pluginLeads: false);
            // The main menu button locks as soon as the plug-in is a follower, before any
            // preparation exists.
            Wait(() => !g.MainButton.Interactable);
            Assert.False(g.InRaid.gameObject.activeSelf);

            Prepare(s, g);
            // The INTO RAID button is added only once the follower has declined the prompt.
            Assert.Null(IntoRaid(g));
            g.PromptCancel.OnClick.Invoke();
            Wait(() => !g.Prompt.gameObject.activeSelf && IntoRaid(g)?.gameObject.activeSelf == true);
            DefaultUIButton intoRaid = IntoRaid(g);
            // "(1/2)" counts ready members out of the party: only the leader is ready after the
            // follower declined.
            Assert.Equal("INTO RAID (1/2)", Label(intoRaid));
            Assert.False(s.Manager.IsLocalReady);

            intoRaid.OnClick.Invoke();
            Wait(() => s.Manager.IsLocalReady);
            Assert.True(g.Screen.gameObject.activeSelf);
            Assert.False(intoRaid.gameObject.activeSelf);
            Assert.False(g.MainButton.Interactable);
            Assert.True((bool)s.Other.State()["party"]["members"][1]["isReady"]);
        }

        [Fact]
        public void StartIsRefusedWhileAMemberIsNotReadyAndWarnsWhenNoHeadlessIsOffered()
        {
            using PartyStandIn s = new(A);
            using MenuScene g = new(A);
            OpenAsLeader(s, g);

            // While the other member is not ready, START does nothing: the button stays clickable
            // and no headless warning is shown.
            g.Accept.OnClick.Invoke();
            Assert.True(g.Accept.Interactable);
            Assert.False(Warned("No headless client is available."));

            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members.All(m => m.IsReady));
            // Pump gives the UI rows frames to catch up with the manager, which already has every
            // member ready.
            Pump(100);
            Assert.Equal(new[] { true, true }, DravanixBackendUtils.GroupPlayers.Select(row => row.GroupPlayerDataClass.IsReady));
            g.Accept.OnClick.Invoke();
            Assert.True(Warned("No headless client is available."));
            Assert.True(g.Accept.Interactable && g.Back.Interactable);
            // A refused start keeps the preparation, so the server still has revision 1.
            Assert.Equal(1, (int)s.Other.State()["party"]["raidPreparation"]["revision"]);
        }

        [Fact]
        public void StartLaunchesOnTheFirstHeadlessByAliasAndTheLeaderEntersTheRaidThroughTheScreen()
        {
            using PartyStandIn s = new(A, "--headless", "zulu=hs-z", "--headless", "alpha=hs-a");
            using MenuScene g = new(A);
            int started = MenuScene.RaidsStarted;
            OpenAsLeader(s, g);
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members.All(m => m.IsReady));

            g.Accept.OnClick.Invoke();
            // Both buttons are disabled as soon as START is accepted, so a second click cannot
            // launch again.
            Assert.False(g.Accept.Interactable || g.Back.Interactable);

            Wait(() => g.App.StartedRaid != null);
            Assert.Equal(new[] { "hs-z" }, DravanixRequestHandler.GetAvailableHeadlesses().Select(h => h.HeadlessSessionID));
            JToken launch = s.Other.Next("partyRaidLaunchReady");
            Assert.Equal(1, (int)launch["revision"]);
            Assert.Same(g.Settings, g.App.StartedRaid);
            // Once the raid starts the preparation is cleared from the plug-in's party.
            Assert.Null(s.Manager.CurrentParty.RaidPreparation);
            Assert.True(DravanixGlobals.IsInRaid);
            Assert.Equal(started + 1, MenuScene.RaidsStarted);
            // RaidsStarted is static and shared by all tests, so the assertion compares against
            // the count taken before this test.
            Assert.True(MenuScene.RaidStartedOnMainThread);
        }

        [Fact]
        public void FollowerJoinsTheLaunchedMatchThroughTheGamesRaidStartAndTheRaidEnds()
        {
            using PartyStandIn s = new(B, "--headless", "alpha=hs-a");
            using MenuScene g = new(B);
            int revision = PromptFollower(s, g);
            g.PromptAccept.OnClick.Invoke();
            Wait(() => s.Manager.IsLocalReady);

            // The requester websocket is opened before the launch, so the headlessMatchReady
            // notification it receives is not missed.
            RawSession requester = s.OtherRequester;
            // The other session, as leader, launches the prepared revision on hs-a, and then
            // reports launch-ready with the match id the headless requester received.
            Assert.True((bool)s.Other.Post("party/raid/launch", new { revision, request = new { headlessSessionID = "hs-a" } })["success"]);
            s.Other.Post("party/raid/launch-ready", new { matchId = (string)requester.Next("headlessMatchReady")["matchId"] });
            Wait(() => g.App.StartedRaid != null);
            RaidSettings raid = g.App.StartedRaid;
            Assert.Same(g.Settings, raid);
            // A follower joins through the game's raid start in Local mode with IsPveOffline set,
            // on the map the leader prepared.
            Assert.Equal(("bigmap", ERaidMode.Local, true), (raid.LocationId, raid.RaidMode, raid.IsPveOffline));
            Assert.NotEqual(default, g.App.GClass3927_0.MatchingStartTime);
            Assert.Null(s.Manager.CurrentParty.RaidPreparation);
            Assert.Equal(JTokenType.Null, s.Other.State()["party"]["raidPreparation"].Type);
            Assert.True(DravanixGlobals.IsInRaid && MenuScene.RaidStartedOnMainThread);

            int ended = MenuScene.RaidsEnded;
            g.App.EndRaid();
            Assert.False(DravanixGlobals.IsInRaid);
            Assert.Equal(ended + 1, MenuScene.RaidsEnded);
        }

        [Fact]
        public void BackOrClosingCancelsTheLeadersPreparationAndUnreadiesAReadyFollower()
        {
            using (PartyStandIn s = new(A))
            using (MenuScene g = new(A))
            {
                OpenAsLeader(s, g);
                g.Back.OnClick.Invoke();
                Wait(() => !g.Screen.gameObject.activeSelf && s.Manager.CurrentParty.RaidPreparation == null);

                // Reopening after Back publishes a new preparation, so the revision moves on to 2
                // and the leader is ready again.
                g.Controller.method_77();
                Wait(() => s.Manager.CurrentParty.RaidPreparation?.Revision == 2 && s.Manager.IsLocalReady);
                // Closing the screen cancels the preparation the same way Back does, and neither
                // path shows a warning.
                g.Screen.Close();
                Wait(() => s.Manager.CurrentParty.RaidPreparation == null);
                Assert.Equal(JTokenType.Null, s.Other.State()["party"]["raidPreparation"].Type);
                Assert.Empty(NotificationManagerClass.Warnings);
            }

            using (PartyStandIn s = new(B))
            using (MenuScene g = new(B))
            {
                PromptFollower(s, g);
                g.PromptAccept.OnClick.Invoke();
                Wait(() => s.Manager.IsLocalReady);
                // For a follower, Back leaves the screen and withdraws its ready state on the
                // server too.
                g.Back.OnClick.Invoke();
                Wait(() => !g.Screen.gameObject.activeSelf && !s.Manager.IsLocalReady);
                Assert.False((bool)s.Other.State()["party"]["members"][1]["isReady"]);
            }
        }

        [Fact]
        public void ReadyPortraitsLineUpTheMembersRetryAFailedPreviewAndLeaveOnClose()
        {
            using PartyStandIn s = new(A);
            using MenuScene g = new(A);
            PlayerModelView view = g.Template._playerModelView;
            // Without the template's model view the first lineup cannot be built, so the screen
            // keeps its center placeholder and shows no portraits.
            g.Template._playerModelView = null;
            OpenAsLeader(s, g);
            Assert.Empty(Portraits(g));
            Assert.True(g.Center.gameObject.activeSelf);

            // Same roster and looks once the model view is there: the failed lineup is bound again.
            g.Template._playerModelView = view;
            // Any party change after the view is restored leads to a new bind; here the other
            // member readying is the trigger.
            s.Other.Post("party/ready", new { ready = true });
            // OrderBy in Portraits puts the leader's portrait first and the follower's second.
            Wait(() => Portraits(g).Length == 2 && !g.Center.gameObject.activeSelf);
            MatchMakerPlayerPreview[] lineup = Portraits(g);
            Assert.Equal(new[] { "DravanixPartyReadyNativeLeader1", "DravanixPartyReadyNativeFollower22" }, lineup.Select(p => p.name));
            Assert.Equal(new[] { AccountA, AccountB }, lineup.Select(p => p.groupPlayerViewModelClass_0.AccountId));
            // The leader's portrait sits on the screen at the center placeholder's position, and
            // the follower's takes slot 1's parent and position.
            Assert.Equal((g.Screen.transform, g.Center.transform.localPosition), (lineup[0].transform.parent, lineup[0].transform.localPosition));
            Assert.Equal((g.Slots[1].transform.parent, g.Slots[1].transform.localPosition), (lineup[1].transform.parent, lineup[1].transform.localPosition));
            // Only slot 1's placeholder is hidden, because the follower fills it.
            Assert.Equal(new[] { true, false, true, true }, g.Slots.Select(slot => slot._placeholder.activeSelf));

            // The follower's looks change again while the lineup is being bound: the last looks are shown.
            foreach (int level in new[] { 21, 22 })
            {
                string looks = Encode(new Profile { Id = "profile-b", AccountId = AccountB, Info = { Nickname = "Birch", Level = level } });
                s.Other.Post("party/presentation", new { visualRepresentation = looks });
                // SpinWait does not step frames, so the second change reaches the manager while
                // the binding for the first may still be under way; then one frame runs.
                SpinWait.SpinUntil(() => s.Manager.CurrentParty.Members[1].VisualRepresentation == looks, 10000);
                TestHost.Frames(1);
            }

            Pump(200);
            // The level of the last looks sent, 22, is what the follower's portrait shows.
            Assert.Equal(22, Portraits(g)[1].groupPlayerViewModelClass_0.GroupPlayerDataClass.Info.Level);

            g.Screen.Close();
            Wait(() => Portraits(g).Length == 0);
            Assert.True(g.Center.gameObject.activeSelf);
            Assert.All(g.Slots, slot => Assert.True(slot._placeholder.activeSelf));
        }

        [Fact]
        public void LeaderReopeningWithTheSameSettingsKeepsThePreparationAndOtherSettingsPublishAnew()
        {
            using PartyStandIn s = new(A);
            using MenuScene g = new(A);
            OpenAsLeader(s, g);

            // Reopening with unchanged settings publishes nothing; then the time is set to PAST
            // and the screen opens again.
            g.Controller.method_77();
            g.Settings.SelectedDateTime = EDateTime.PAST;
            g.Controller.method_77();
            // OpenAsLeader consumed the first preparation notification, so this is the next one;
            // if the unchanged reopen had published, it would read CURR here and fail.
            JToken preparation = s.Other.Next("partyRaidPreparationStarted")["party"]["raidPreparation"];
            Assert.Equal((2, "PAST"), ((int)preparation["revision"], (string)preparation["time"]));
        }

        [Fact]
        public void ADeclinedRevisionIsNotPromptedAgainButANewerOneIs()
        {
            using PartyStandIn s = new(B);
            using MenuScene g = new(B);
            int first = PromptFollower(s, g);
            g.PromptCancel.OnClick.Invoke();
            Wait(() => !g.Prompt.gameObject.activeSelf);

            // The leader turning ready off and back on leaves the revision the same, so the
            // declined prompt stays closed.
            s.Other.Post("party/ready", new { ready = false });
            Wait(() => !s.Manager.CurrentParty.Members[0].IsReady);
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members[0].IsReady);
            Assert.False(g.Prompt.gameObject.activeSelf);

            // A new preparation gets the next revision, and Prepare only returns once the prompt
            // is showing again.
            Assert.Equal(first + 1, Prepare(s, g, "PAST"));
        }

        [Fact]
        public void IntoRaidAndTheLockAreForAFollowerOnly()
        {
            using PartyStandIn s = new(B);
            using MenuScene g = new(B);
            PromptFollower(s, g);
            g.PromptCancel.OnClick.Invoke();
            Wait(() => IntoRaid(g)?.gameObject.activeSelf == true);
            Assert.False(g.MainButton.Interactable);

            // Leadership passes to the plug-in, which unlocks the main button and hides INTO RAID.
            s.Other.Post("party/transfer", new { targetSessionId = B });
            Wait(() => s.Manager.IsLocalLeader && g.MainButton.Interactable);
            Assert.False(IntoRaid(g).gameObject.activeSelf);
            Assert.False(g.InRaid.gameObject.activeSelf);

            // The game rebuilds its menu while the lock holds: the unlock leaves the new button as the game made it.
            g.MainButton.Interactable = false;
            s.Manager.TransferLeadership(A);
            Wait(() => !s.Manager.IsLocalLeader);
            Pump(100);
            // While the plug-in is a follower again, the menu is destroyed and rebuilt with a new
            // button, which the game's CommonUI singleton now points to.
            Object.DestroyImmediate(g.Menu.gameObject);
            MenuScreen rebuilt = Parts.Child<MenuScreen>(g.Root.transform, "MenuScreen");
            rebuilt._mainButton = Parts.Child<DefaultUIButton>(rebuilt.transform, "MainButton", "ESCAPE FROM TARKOV");
            Singleton<CommonUI>.Instance.MenuScreen = rebuilt;
            s.Other.Post("party/transfer", new { targetSessionId = B });
            Wait(() => s.Manager.IsLocalLeader);
            Pump(100);
            // After the transfer back, the rebuilt button is clickable, so the unlock did not
            // carry the old button's false value over to it.
            Assert.True(rebuilt._mainButton.Interactable);
        }

        /// <summary>Forms the party with the plug-in leading and opens the accept screen; returns the published party.</summary>
        private static JToken OpenAsLeader(PartyStandIn s, MenuScene g)
        {
            PartyManagerTests.FormParty(s, pluginLeads: true);
            g.Controller.method_77();
            // The preparation notification is consumed here, so a later Next for the same type
            // returns only a newer one.
            JToken party = s.Other.Next("partyRaidPreparationStarted")["party"];
            // The leader counts as ready with its looks as soon as its screen is open; START
            // becomes clickable only once that has happened.
            Wait(() => s.Manager.IsLocalReady && g.Accept.Interactable);
            return party;
        }

        /// <summary>Forms the party with the other session leading; it prepares and the plug-in's prompt opens.</summary>
        private static int PromptFollower(PartyStandIn s, MenuScene g)
        {
            PartyManagerTests.FormParty(s, pluginLeads: false);
            return Prepare(s, g);
        }

        /// <summary>The other session (leader) publishes a preparation and is READY; returns its revision.</summary>
        private static int Prepare(PartyStandIn s, MenuScene g, string time = "CURR")
        {
            // The other session leads and publishes; the revision comes from the party in the
            // prepare response.
            int revision = (int)s.Other.Post("party/raid/prepare", new { locationId = "bigmap", headlessLocationId = "hl-bigmap", side = "Pmc", time })["party"]["raidPreparation"]["revision"];
            s.Other.Post("party/ready", new { ready = true });
            // Returns only once the plug-in shows the prompt and its manager has the leader
            // (member 0) as ready.
            Wait(() => g.Prompt.gameObject.activeSelf && s.Manager.CurrentParty.Members[0].IsReady);
            return revision;
        }

        /// <summary>
        /// Reads the first TMP_Text under the button, inactive ones included, so hidden labels can
        /// be checked too.
        /// </summary>
        private static string Label(Component button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// Null until the plug-in adds a child with this name under the menu screen.
        /// </summary>
        private static DefaultUIButton IntoRaid(MenuScene g) => g.Menu.transform.Find("DravanixParty::IntoRaidButton")?.GetComponent<DefaultUIButton>();

        private static MatchMakerPlayerPreview[] Portraits(MenuScene g)
            => g.Root.GetComponentsInChildren<MatchMakerPlayerPreview>(true).Where(p => p.name.StartsWith("DravanixPartyReadyNative")).OrderBy(p => p.name.Contains("Follower")).ToArray();
    }
}
