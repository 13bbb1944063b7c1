/*
 * Builds, for one session, the game objects and singletons that the patched menu code looks up,
 * and tears them down again. The static constructor counts raid-start and game-end events for all
 * scenes, and records whether each start ran on the main thread. The constructor installs a
 * frame-queue synchronization context and picks raid settings and profile by session. It then
 * wires the application, session, controller and matchmaker together and creates the menu, group
 * panel, invite window and accept screen under Root. Last, it registers MenuUI, CommonUI and the
 * application as singletons. Dispose ends a raid started during the scene, releases those
 * singletons, destroys Root and restores the previous synchronization context.
 */
using System;
using System.Linq;
using System.Threading;
using Comfort.Common;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Modding;
using Dravanix.Core.Modding.Events;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using JsonType;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Dravanix.Core.Tests.Parts;
using static Dravanix.Core.Tests.PartyStandIn;
using Object = UnityEngine.Object;

namespace Dravanix.Core.Tests
{
    /// <summary>
    /// The game's side for one session: application and session, main menu with its group panel and invite window,
    /// accept screen with its group preview. Awaits on the test thread come back through the frame queue, as on
    /// Unity's main thread.
    /// </summary>
    internal sealed class MenuScene : IDisposable
    {
        /// <summary>
        /// Static, so counts run across every scene; each scene keeps the start count at creation
        /// to tell whether a raid began during its test.
        /// </summary>
        public static int RaidsStarted, RaidsEnded;
        /// <summary>
        /// Rewritten by every raid-start event, so it describes the most recent start.
        /// </summary>
        public static bool RaidStartedOnMainThread;
        public readonly GameObject Root = new("Game");
        public readonly Profile Profile;
        public readonly GClass2321 Session;
        public readonly TarkovApplication App;
        public readonly MatchmakerPlayerControllerClass Matchmaker = new();
        public readonly MainMenuControllerClass Controller;
        public readonly SocialNetworkClass Social = new();
        public readonly RaidSettings Settings;
        public readonly MenuScreen Menu;
        public readonly GroupPanel Panel;
        public readonly PartyInfoPanel InfoPanel;
        public readonly DefaultUIButton MainButton, InRaid, Accept, Back, PromptAccept, PromptCancel;
        public readonly GroupInviteWindow Prompt;
        public readonly TMP_Text PromptTitle, PromptMessage;
        public readonly MatchMakerAcceptScreen Screen;
        public readonly MatchMakerPlayerPreview Center, Template;
        public readonly MatchMakerComradePosition[] Slots;
        /// <summary>
        /// Captured by the field initializer, before the constructor swaps in FrameContext, and
        /// restored by Dispose.
        /// </summary>
        private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;
        private readonly int _raidsAtStart = RaidsStarted;

        static MenuScene()
        {
            // The static constructor runs once per process, so these subscriptions also count
            // raids from earlier tests.
            DravanixEventDispatcher.SubscribeEvent<DravanixRaidStartedEvent>(_ =>
            {
                RaidsStarted++;
                RaidStartedOnMainThread = EngineStub.IsMainThread;
            });
            DravanixEventDispatcher.SubscribeEvent<DravanixGameEndedEvent>(_ => RaidsEnded++);
        }

        /// <summary>The session's own choice on the location screen: A "bigmap" as PMC now, B "factory" as scav in the past.</summary>
        public MenuScene(string session)
        {
            // Set first, so any await begun by patched code on the test thread resumes in a later
            // engine frame.
            SynchronizationContext.SetSynchronizationContext(new FrameContext());
            bool a = session == A;
            LocationSettingsClass.Location bigmap = new() { Id = "bigmap", _Id = "hl-bigmap" }, factory = new() { Id = "factory", _Id = "hl-factory" };
            // A picks bigmap as PMC with the current time; B picks factory as scav with the past
            // time.
            Settings = a
                ? new RaidSettings { SelectedLocation = bigmap, Side = ESideType.Pmc, SelectedDateTime = EDateTime.CURR }
                : new RaidSettings { SelectedLocation = factory, Side = ESideType.Savage, SelectedDateTime = EDateTime.PAST };
            Profile = new Profile { Id = a ? "profile-a" : "profile-b", AccountId = a ? AccountA : AccountB, Info = { Nickname = a ? "Alder" : "Birch", Level = a ? 10 : 20 } };
            // Published at once; the first main-menu test clears it and checks that showing the
            // menu publishes this profile again.
            DravanixBackendUtils.Profile = Profile;
            Controller = new MainMenuControllerClass { raidSettings_0 = Settings, MatchmakerPlayerControllerClass = Matchmaker };
            Session = new GClass2321 { Profile = Profile, LocationSettings = new LocationSettingsClass { locations = { ["bigmap"] = bigmap, ["factory"] = factory } } };
            // The same Matchmaker instance is given to the controller and the application, so both
            // lead to one controller.
            App = new TarkovApplication { Session = Session, GClass3927_0 = Matchmaker, mainMenuControllerClass = Controller };

            Menu = Child<MenuScreen>(Root.transform, "MenuScreen");
            Menu._mainButton = MainButton = Child<DefaultUIButton>(Menu.transform, "MainButton", "ESCAPE FROM TARKOV");
            Menu._inRaidButton = InRaid = Child<DefaultUIButton>(Menu.transform, "InRaidButton", "INTO RAID");
            Panel = Child<GroupPanel>(Root.transform, "GroupPanel");
            Panel._inRaidButton = Child<Button>(Panel.transform, "InRaidButton");

            // Starts inactive; it only becomes active when the patched code shows an invite.
            Prompt = Child<GroupInviteWindow>(Root.transform, "GroupInviteWindow", active: false);
            (PromptTitle = Child<TextMeshProUGUI>(Prompt.transform, "Title")).text = "Group invite";
            (PromptMessage = Child<TextMeshProUGUI>(Prompt.transform, "Message")).text = "Alder invites you to join the group";
            Prompt._acceptButton = PromptAccept = Child<DefaultUIButton>(Prompt.transform, "Accept", "ACCEPT");
            Prompt._cancelButton = PromptCancel = Child<DefaultUIButton>(Prompt.transform, "Cancel", "CANCEL");
            Prompt._closeButton = Child<Button>(Prompt.transform, "Close");

            Screen = Child<MatchMakerAcceptScreen>(Root.transform, "MatchMakerAcceptScreen", active: false);
            Screen._acceptButton = Accept = Child<DefaultUIButton>(Screen.transform, "Accept", "READY");
            Screen._backButton = Back = Child<DefaultUIButton>(Screen.transform, "Back", "BACK");
            Screen._playerModelView = Center = Preview(Screen.transform, "PlayerModelView");
            Center._playerVisualImage = Child<RawImage>(Center.transform, "Image");
            Screen._groupPreview = Child<MatchMakerGroupPreview>(Screen.transform, "GroupPreview");
            Screen._groupPreview._playerPreviewTemplate = Template = Preview(Screen._groupPreview.transform, "Template");
            // Kept inactive, being only the group preview's template.
            Template.gameObject.SetActive(false);
            // Four comrade slots at x = -300, -100, 100 and 300, each with its own placeholder
            // object.
            Screen._groupPreview._comradesPositions = Slots = new[] { -300f, -100f, 100f, 300f }.Select(x =>
            {
                MatchMakerComradePosition slot = Child<MatchMakerComradePosition>(Screen._groupPreview.transform, "Slot", x: x);
                slot._placeholder = Child<Transform>(slot.transform, "Placeholder").gameObject;
                return slot;
            }).ToArray();

            MenuUI menuUi = Root.AddComponent<MenuUI>();
            menuUi.MatchMakerAcceptScreen = Screen;
            menuUi.GroupInviteWindow = Prompt;
            menuUi.MatchmakerTimeHasCome = Child<MatchmakerTimeHasCome>(Root.transform, "MatchmakerTimeHasCome");
            menuUi.MatchmakerTimeHasCome._partyInfoPanel = InfoPanel = Child<PartyInfoPanel>(menuUi.MatchmakerTimeHasCome.transform, "PartyInfoPanel");
            CommonUI commonUi = Root.AddComponent<CommonUI>();
            commonUi.MenuScreen = Menu;
            // Registered only after every child field is assigned, so code that looks up these
            // singletons finds a complete hierarchy.
            Singleton<MenuUI>.Create(menuUi);
            Singleton<CommonUI>.Create(commonUi);
            Singleton<ClientApplication<ISession>>.Create(App);
        }

        /// <summary>After a raid the game goes back to its menu.</summary>
        public void Dispose()
        {
            // Only when a raid started since this scene was built: end it if it is still running,
            // then show the menu again.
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
            // Restored last, after the objects whose continuations it queued are gone.
            SynchronizationContext.SetSynchronizationContext(_previousContext);
        }

        private static MatchMakerPlayerPreview Preview(Transform parent, string name)
        {
            // The preview, its model view and body transform are the parts assigned to the accept
            // screen's center and to the group template.
            MatchMakerPlayerPreview preview = Child<MatchMakerPlayerPreview>(parent, name);
            preview._playerModelView = Child<PlayerModelView>(preview.transform, "ModelView");
            preview._playerModelView._playerBody = Child<Transform>(preview._playerModelView.transform, "Body");
            return preview;
        }

        /// <summary>Unity's main-thread context: continuations run in the next engine frame.</summary>
        private sealed class FrameContext : SynchronizationContext
        {
            /// <summary>
            /// Each posted continuation goes to EngineStub's main-thread queue and runs when that
            /// queue is next drained, not inline.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => EngineStub.PostToMainThread(() => callback(state));
        }
    }
}
