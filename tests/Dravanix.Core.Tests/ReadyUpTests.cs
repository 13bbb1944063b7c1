using System;
using System.Linq;
using System.Threading;
using Comfort.Common;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using Dravanix.Core.Networking.Http;
using Dravanix.Core.Networking.LiteNetLib.Utils;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using JsonType;
using LiteNetLib.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Dravanix.Core.Tests.PartyStandIn;
using Object = UnityEngine.Object;

namespace Dravanix.Core.Tests
{
    /// <summary>The party READY / START screen, the follower's prompt and menu, the launch and the joins.</summary>
    public class ReadyUpTests
    {
        [Fact]
        public void LeaderOpeningTheAcceptScreenPublishesThePreparationAndIsReadyWithItsLooks()
        {
            using PartyStandIn s = new(A);
            using ReadyScene g = new(A);
            JToken published = OpenAsLeader(s, g);

            Assert.Equal("""{"revision":1,"locationId":"bigmap","headlessLocationId":"hl-bigmap","side":"Pmc","time":"CURR"}""", published["raidPreparation"].ToString(Formatting.None));
            JToken leader = s.Other.State()["party"]["members"][0];
            Assert.True((bool)leader["isReady"]);
            Assert.Equal("profile-a", new NetDataReader(Convert.FromBase64String((string)leader["visualRepresentation"])).GetProfile().Id);
            Assert.Same(g.Screen, DravanixBackendUtils.MatchMakerAcceptScreenInstance);
            Assert.Equal("START", Label(g.Accept));
            Assert.True(g.Accept.Interactable && g.Back.Interactable);
        }

        [Fact]
        public void FollowerAnswersTheReadyPromptAndReadyIsCommittedOnTheLeadersScreen()
        {
            using PartyStandIn s = new(B);
            using ReadyScene g = new(B);
            PromptFollower(s, g);
            Assert.Equal(new[] { "RAID READY", "Alder is ready to start the raid. Are you ready?", "READY", "DECLINE" },
                new[] { g.PromptTitle.text, g.PromptMessage.text, Label(g.PromptAccept), Label(g.PromptCancel) });

            g.PromptAccept.OnClick.Invoke();
            Wait(() => s.Manager.IsLocalReady);
            Assert.False(g.Prompt.gameObject.activeSelf);
            Assert.True(g.Screen.gameObject.activeSelf);
            RaidSettings shown = g.Screen.raidSettings_0;
            Assert.Same(g.Settings, shown);
            Assert.Equal(("bigmap", ESideType.Pmc, EDateTime.CURR, ERaidMode.Online), (shown.LocationId, shown.Side, shown.SelectedDateTime, shown.RaidMode));
            Assert.Equal("READY", Label(g.Accept));
            Assert.False(g.Accept.Interactable);
            JToken follower = s.Other.State()["party"]["members"][1];
            Assert.True((bool)follower["isReady"]);
            Assert.Equal("profile-b", new NetDataReader(Convert.FromBase64String((string)follower["visualRepresentation"])).GetProfile().Id);
        }

        [Fact]
        public void FollowersMenuIsLockedAndIntoRaidAfterADeclineEntersTheLeadersScreen()
        {
            using PartyStandIn s = new(B);
            using ReadyScene g = new(B);
            PartyManagerTests.FormParty(s, pluginLeads: false);
            Wait(() => !g.MainButton.Interactable);
            Assert.False(g.InRaid.gameObject.activeSelf);

            Prepare(s, g);
            Assert.Null(IntoRaid(g));
            g.PromptCancel.OnClick.Invoke();
            Wait(() => !g.Prompt.gameObject.activeSelf && IntoRaid(g)?.gameObject.activeSelf == true);
            DefaultUIButton intoRaid = IntoRaid(g);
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
            using ReadyScene g = new(A);
            OpenAsLeader(s, g);

            g.Accept.OnClick.Invoke();
            Assert.True(g.Accept.Interactable);
            Assert.False(Warned("No headless client is available."));

            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members.All(m => m.IsReady));
            g.Accept.OnClick.Invoke();
            Assert.True(Warned("No headless client is available."));
            Assert.True(g.Accept.Interactable && g.Back.Interactable);
            Assert.Equal(1, (int)s.Other.State()["party"]["raidPreparation"]["revision"]);
        }

        [Fact]
        public void StartLaunchesOnTheFirstHeadlessByAliasAndTheLeaderEntersTheRaidThroughTheScreen()
        {
            using PartyStandIn s = new(A, "--headless", "zulu=hs-z", "--headless", "alpha=hs-a");
            using ReadyScene g = new(A);
            int started = ReadyScene.RaidsStarted;
            OpenAsLeader(s, g);
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members.All(m => m.IsReady));

            g.Accept.OnClick.Invoke();
            Assert.False(g.Accept.Interactable || g.Back.Interactable);

            Wait(() => g.App.StartedRaid != null);
            Assert.Equal(new[] { "hs-z" }, DravanixRequestHandler.GetAvailableHeadlesses().Select(h => h.HeadlessSessionID));
            JToken launch = s.Other.Next("partyRaidLaunchReady");
            Assert.Equal(1, (int)launch["revision"]);
            Assert.Same(g.Settings, g.App.StartedRaid);
            Assert.Null(s.Manager.CurrentParty.RaidPreparation);
            Assert.True(DravanixGlobals.IsInRaid);
            Assert.Equal(started + 1, ReadyScene.RaidsStarted);
            Assert.True(ReadyScene.RaidStartedOnMainThread);
            Assert.True((bool)s.Other.Post("match/join", new { matchId = (string)launch["matchId"] })["success"]);
        }

        [Fact]
        public void FollowerJoinsTheLaunchedMatchThroughTheGamesRaidStartAndTheRaidEnds()
        {
            using PartyStandIn s = new(B, "--headless", "alpha=hs-a");
            using ReadyScene g = new(B);
            int revision = PromptFollower(s, g);
            g.PromptAccept.OnClick.Invoke();
            Wait(() => s.Manager.IsLocalReady);

            RawSession requester = s.OtherRequester;
            Assert.True((bool)s.Other.Post("party/raid/launch", new { revision, request = new { headlessSessionID = "hs-a" } })["success"]);
            s.Other.Post("party/raid/launch-ready", new { matchId = (string)requester.Next("headlessMatchReady")["matchId"] });
            Wait(() => g.App.StartedRaid != null);
            RaidSettings raid = g.App.StartedRaid;
            Assert.Same(g.Settings, raid);
            Assert.Equal(("bigmap", ERaidMode.Local, true), (raid.LocationId, raid.RaidMode, raid.IsPveOffline));
            Assert.NotEqual(default, g.App.GClass3927_0.MatchingStartTime);
            Assert.Null(s.Manager.CurrentParty.RaidPreparation);
            Assert.Equal(JTokenType.Null, s.Other.State()["party"]["raidPreparation"].Type);
            Assert.True(DravanixGlobals.IsInRaid && ReadyScene.RaidStartedOnMainThread);

            int ended = ReadyScene.RaidsEnded;
            g.App.EndRaid();
            Assert.False(DravanixGlobals.IsInRaid);
            Assert.Equal(ended + 1, ReadyScene.RaidsEnded);
        }

        [Fact]
        public void BackOrClosingCancelsTheLeadersPreparationAndUnreadiesAReadyFollower()
        {
            using (PartyStandIn s = new(A))
            using (ReadyScene g = new(A))
            {
                OpenAsLeader(s, g);
                g.Back.OnClick.Invoke();
                Wait(() => !g.Screen.gameObject.activeSelf && s.Manager.CurrentParty.RaidPreparation == null);

                g.Controller.method_77();
                Wait(() => s.Manager.CurrentParty.RaidPreparation?.Revision == 2 && s.Manager.IsLocalReady);
                g.Screen.Close();
                Wait(() => s.Manager.CurrentParty.RaidPreparation == null);
                Assert.Equal(JTokenType.Null, s.Other.State()["party"]["raidPreparation"].Type);
                Assert.Empty(NotificationManagerClass.Warnings);
            }

            using (PartyStandIn s = new(B))
            using (ReadyScene g = new(B))
            {
                PromptFollower(s, g);
                g.PromptAccept.OnClick.Invoke();
                Wait(() => s.Manager.IsLocalReady);
                g.Back.OnClick.Invoke();
                Wait(() => !g.Screen.gameObject.activeSelf && !s.Manager.IsLocalReady);
                Assert.False((bool)s.Other.State()["party"]["members"][1]["isReady"]);
            }
        }

        [Fact]
        public void ReadyPortraitsLineUpTheMembersRetryAFailedPreviewAndLeaveOnClose()
        {
            using PartyStandIn s = new(A);
            using ReadyScene g = new(A);
            PlayerModelView view = g.Template._playerModelView;
            g.Template._playerModelView = null;
            OpenAsLeader(s, g);
            Assert.Empty(Portraits(g));
            Assert.True(g.Center.gameObject.activeSelf);

            // Same roster and looks once the model view is there: the failed lineup is bound again.
            g.Template._playerModelView = view;
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => Portraits(g).Length == 2 && !g.Center.gameObject.activeSelf);
            MatchMakerPlayerPreview[] lineup = Portraits(g);
            Assert.Equal(new[] { "DravanixPartyReadyNativeLeader1", "DravanixPartyReadyNativeFollower22" }, lineup.Select(p => p.name));
            Assert.Equal(new[] { AccountA, AccountB }, lineup.Select(p => p.groupPlayerViewModelClass_0.AccountId));
            Assert.Equal((g.Screen.transform, g.Center.transform.localPosition), (lineup[0].transform.parent, lineup[0].transform.localPosition));
            Assert.Equal((g.Slots[1].transform.parent, g.Slots[1].transform.localPosition), (lineup[1].transform.parent, lineup[1].transform.localPosition));
            Assert.Equal(new[] { true, false, true, true }, g.Slots.Select(slot => slot._placeholder.activeSelf));

            g.Screen.Close();
            Wait(() => Portraits(g).Length == 0);
            Assert.True(g.Center.gameObject.activeSelf);
            Assert.All(g.Slots, slot => Assert.True(slot._placeholder.activeSelf));
        }

        [Fact]
        public void LeaderReopeningWithTheSameSettingsKeepsThePreparationAndOtherSettingsPublishAnew()
        {
            using PartyStandIn s = new(A);
            using ReadyScene g = new(A);
            OpenAsLeader(s, g);

            g.Controller.method_77();
            g.Settings.SelectedDateTime = EDateTime.PAST;
            g.Controller.method_77();
            JToken preparation = s.Other.Next("partyRaidPreparationStarted")["party"]["raidPreparation"];
            Assert.Equal((2, "PAST"), ((int)preparation["revision"], (string)preparation["time"]));
        }

        [Fact]
        public void ADeclinedRevisionIsNotPromptedAgainButANewerOneIs()
        {
            using PartyStandIn s = new(B);
            using ReadyScene g = new(B);
            int first = PromptFollower(s, g);
            g.PromptCancel.OnClick.Invoke();
            Wait(() => !g.Prompt.gameObject.activeSelf);

            s.Other.Post("party/ready", new { ready = false });
            Wait(() => !s.Manager.CurrentParty.Members[0].IsReady);
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => s.Manager.CurrentParty.Members[0].IsReady);
            Assert.False(g.Prompt.gameObject.activeSelf);

            Assert.Equal(first + 1, Prepare(s, g, "PAST"));
        }

        [Fact]
        public void IntoRaidAndTheLockAreForAFollowerOnly()
        {
            using PartyStandIn s = new(B);
            using ReadyScene g = new(B);
            PromptFollower(s, g);
            g.PromptCancel.OnClick.Invoke();
            Wait(() => IntoRaid(g)?.gameObject.activeSelf == true);
            Assert.False(g.MainButton.Interactable);

            s.Other.Post("party/transfer", new { targetSessionId = B });
            Wait(() => s.Manager.IsLocalLeader && g.MainButton.Interactable);
            Assert.False(IntoRaid(g).gameObject.activeSelf);
            Assert.False(g.InRaid.gameObject.activeSelf);
        }

        /// <summary>Forms the party with the plug-in leading and opens the accept screen; returns the published party.</summary>
        private static JToken OpenAsLeader(PartyStandIn s, ReadyScene g)
        {
            PartyManagerTests.FormParty(s, pluginLeads: true);
            g.Controller.method_77();
            JToken party = s.Other.Next("partyRaidPreparationStarted")["party"];
            Wait(() => s.Manager.IsLocalReady && g.Accept.Interactable);
            return party;
        }

        /// <summary>Forms the party with the other session leading; it prepares and the plug-in's prompt opens.</summary>
        private static int PromptFollower(PartyStandIn s, ReadyScene g)
        {
            PartyManagerTests.FormParty(s, pluginLeads: false);
            return Prepare(s, g);
        }

        /// <summary>The other session (leader) publishes a preparation and is READY; returns its revision.</summary>
        private static int Prepare(PartyStandIn s, ReadyScene g, string time = "CURR")
        {
            int revision = (int)s.Other.Post("party/raid/prepare", new { locationId = "bigmap", headlessLocationId = "hl-bigmap", side = "Pmc", time })["party"]["raidPreparation"]["revision"];
            s.Other.Post("party/ready", new { ready = true });
            Wait(() => g.Prompt.gameObject.activeSelf && s.Manager.CurrentParty.Members[0].IsReady);
            return revision;
        }

        private static string Label(Component button) => button.GetComponentInChildren<TMP_Text>(true).text;

        private static DefaultUIButton IntoRaid(ReadyScene g) => g.Menu.transform.Find("DravanixParty::IntoRaidButton")?.GetComponent<DefaultUIButton>();

        private static MatchMakerPlayerPreview[] Portraits(ReadyScene g)
            => g.Root.GetComponentsInChildren<MatchMakerPlayerPreview>(true).Where(p => p.name.StartsWith("DravanixPartyReadyNative")).OrderBy(p => p.name.Contains("Follower")).ToArray();
    }

    /// <summary>
    /// The game's side for one session: application and session, main menu, accept screen with its group preview,
    /// invite window. Awaits on the test thread come back through the frame queue, as on Unity's main thread.
    /// </summary>
    internal sealed class ReadyScene : IDisposable
    {
        public static int RaidsStarted, RaidsEnded;
        public static bool RaidStartedOnMainThread;
        public readonly GameObject Root = new("Game");
        public readonly TarkovApplication App;
        public readonly MainMenuControllerClass Controller;
        public readonly RaidSettings Settings;
        public readonly MenuScreen Menu;
        public readonly DefaultUIButton MainButton, InRaid, Accept, Back, PromptAccept, PromptCancel;
        public readonly GroupInviteWindow Prompt;
        public readonly TMP_Text PromptTitle, PromptMessage;
        public readonly MatchMakerAcceptScreen Screen;
        public readonly MatchMakerPlayerPreview Center, Template;
        public readonly MatchMakerComradePosition[] Slots;
        private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;
        private readonly int _raidsAtStart = RaidsStarted;

        static ReadyScene()
        {
            DravanixEventDispatcher.SubscribeEvent<DravanixRaidStartedEvent>(_ =>
            {
                RaidsStarted++;
                RaidStartedOnMainThread = EngineStub.IsMainThread;
            });
            DravanixEventDispatcher.SubscribeEvent<DravanixGameEndedEvent>(_ => RaidsEnded++);
        }

        /// <summary>The session's own choice on the location screen: A "bigmap" as PMC now, B "factory" as scav in the past.</summary>
        public ReadyScene(string session)
        {
            SynchronizationContext.SetSynchronizationContext(new FrameContext());
            bool a = session == A;
            LocationSettingsClass.Location bigmap = new() { Id = "bigmap", _Id = "hl-bigmap" }, factory = new() { Id = "factory", _Id = "hl-factory" };
            Settings = a
                ? new RaidSettings { SelectedLocation = bigmap, Side = ESideType.Pmc, SelectedDateTime = EDateTime.CURR }
                : new RaidSettings { SelectedLocation = factory, Side = ESideType.Savage, SelectedDateTime = EDateTime.PAST };
            Profile profile = new() { Id = a ? "profile-a" : "profile-b", AccountId = a ? AccountA : AccountB, Info = { Nickname = a ? "Alder" : "Birch" } };
            DravanixBackendUtils.Profile = profile;
            MatchmakerPlayerControllerClass matchmaker = new();
            Controller = new MainMenuControllerClass { raidSettings_0 = Settings, MatchmakerPlayerControllerClass = matchmaker };
            App = new TarkovApplication
            {
                Session = new GClass2321 { Profile = profile, LocationSettings = new LocationSettingsClass { locations = { ["bigmap"] = bigmap, ["factory"] = factory } } },
                GClass3927_0 = matchmaker,
                mainMenuControllerClass = Controller
            };

            Menu = Part<MenuScreen>(Root.transform, "MenuScreen");
            MainButton = Part<DefaultUIButton>(Menu.transform, "MainButton", "ESCAPE FROM TARKOV");
            InRaid = Part<DefaultUIButton>(Menu.transform, "InRaidButton", "INTO RAID");
            Menu._mainButton = MainButton;
            Menu._inRaidButton = InRaid;

            Prompt = Part<GroupInviteWindow>(Root.transform, "GroupInviteWindow", active: false);
            (PromptTitle = Part<TextMeshProUGUI>(Prompt.transform, "Title")).text = "Group invite";
            (PromptMessage = Part<TextMeshProUGUI>(Prompt.transform, "Message")).text = "Alder invites you to join the group";
            Prompt._acceptButton = PromptAccept = Part<DefaultUIButton>(Prompt.transform, "Accept", "ACCEPT");
            Prompt._cancelButton = PromptCancel = Part<DefaultUIButton>(Prompt.transform, "Cancel", "CANCEL");
            Prompt._closeButton = Part<Button>(Prompt.transform, "Close");

            Screen = Part<MatchMakerAcceptScreen>(Root.transform, "MatchMakerAcceptScreen", active: false);
            Screen._acceptButton = Accept = Part<DefaultUIButton>(Screen.transform, "Accept", "READY");
            Screen._backButton = Back = Part<DefaultUIButton>(Screen.transform, "Back", "BACK");
            Screen._playerModelView = Center = Preview(Screen.transform, "PlayerModelView", 0f);
            Center._playerVisualImage = Part<RawImage>(Center.transform, "Image");
            Screen._groupPreview = Part<MatchMakerGroupPreview>(Screen.transform, "GroupPreview");
            Screen._groupPreview._playerPreviewTemplate = Template = Preview(Screen._groupPreview.transform, "Template", 0f);
            Template.gameObject.SetActive(false);
            Screen._groupPreview._comradesPositions = Slots = new[] { -300f, -100f, 100f, 300f }.Select(x =>
            {
                MatchMakerComradePosition slot = Part<MatchMakerComradePosition>(Screen._groupPreview.transform, "Slot", x: x);
                slot._placeholder = Part<Transform>(slot.transform, "Placeholder").gameObject;
                return slot;
            }).ToArray();

            MenuUI menuUi = Root.AddComponent<MenuUI>();
            menuUi.MatchMakerAcceptScreen = Screen;
            menuUi.GroupInviteWindow = Prompt;
            CommonUI commonUi = Root.AddComponent<CommonUI>();
            commonUi.MenuScreen = Menu;
            Singleton<MenuUI>.Create(menuUi);
            Singleton<CommonUI>.Create(commonUi);
            Singleton<ClientApplication<ISession>>.Create(App);
        }

        /// <summary>After a raid the game goes back to its menu.</summary>
        public void Dispose()
        {
            if (RaidsStarted != _raidsAtStart)
            {
                if (App.StartedRaid != null)
                {
                    App.EndRaid();
                }

                Menu.method_9(false);
            }

            Singleton<MenuUI>.Release(Singleton<MenuUI>.Instance);
            Singleton<CommonUI>.Release(Singleton<CommonUI>.Instance);
            Singleton<ClientApplication<ISession>>.Release(App);
            Object.DestroyImmediate(Root);
            SynchronizationContext.SetSynchronizationContext(_previousContext);
        }

        private static MatchMakerPlayerPreview Preview(Transform parent, string name, float x)
        {
            MatchMakerPlayerPreview preview = Part<MatchMakerPlayerPreview>(parent, name, x: x);
            preview._playerModelView = Part<PlayerModelView>(preview.transform, "ModelView");
            preview._playerModelView._playerBody = Part<Transform>(preview._playerModelView.transform, "Body");
            return preview;
        }

        /// <summary>A child object with the component (and a label child); an inactive one wakes when shown.</summary>
        private static T Part<T>(Transform parent, string name, string label = null, bool active = true, float x = 0f) where T : Component
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = new Vector3(x, 0f, 0f);
            part.SetActive(active);
            if (label != null)
            {
                Part<TextMeshProUGUI>(part.transform, "Label").text = label;
            }

            return part.GetComponent<T>() ?? part.AddComponent<T>();
        }

        /// <summary>Unity's main-thread context: continuations run in the next engine frame.</summary>
        private sealed class FrameContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => EngineStub.PostToMainThread(() => callback(state));
        }
    }
}
