// Stand-in for the game's Assembly-CSharp: raid settings, locations, the raid confirmation (accept) screen with its
// group preview, and the main menu controller that opens it. Holds state only; the plug-in patches or reads it.
using System.Collections.Generic;
using System.Threading.Tasks;
using Comfort.Common;
using Diz.Utils;
using EFT;
using EFT.Bots;
using EFT.UI;
using EFT.UI.Matchmaker;
using JsonType;
using UnityEngine;
using UnityEngine.UI;

namespace EFT.Bots
{
    public class BotControllerSettings
    {
    }
}

namespace EFT
{
    public enum ESideType
    {
        Pmc,
        Savage
    }

    public enum ERaidMode
    {
        Online,
        Local
    }

    public enum EPlayersSpawnPlace
    {
        SamePlace
    }

    [System.Flags]
    public enum ELocationTransition
    {
        None = 0,
        Event = 2
    }

    public static class LocationTransitionExtensions
    {
        public static bool HasFlagNoBox(this ELocationTransition value, ELocationTransition flag) => (value & flag) == flag;
    }

    public class TimeAndWeatherSettings
    {
    }

    public class WavesSettings
    {
    }

    public class RaidSettings
    {
        public ESideType Side { get; set; }

        public EDateTime SelectedDateTime { get; set; }

        public LocationSettingsClass.Location SelectedLocation { get; set; }

        public string LocationId => SelectedLocation?.Id;

        public bool IsScav => Side == ESideType.Savage;

        public bool isInTransition { get; set; }

        public ELocationTransition transitionType { get; set; }

        public ERaidMode RaidMode { get; set; }

        public bool IsPveOffline { get; set; }

        public bool OnlinePveRaid { get; set; }

        public EPlayersSpawnPlace PlayersSpawnPlace { get; set; }

        public bool MetabolismDisabled { get; set; }

        public BotControllerSettings BotSettings { get; set; } = new();

        public TimeAndWeatherSettings TimeAndWeatherSettings { get; set; } = new();

        public WavesSettings WavesSettings { get; set; } = new();
    }
}

namespace EFT.UI.Matchmaker
{
    /// <summary>The raid confirmation screen: accept starts the raid, back closes it.</summary>
    public class MatchMakerAcceptScreen : MonoBehaviour
    {
        public DefaultUIButton _acceptButton;
        public DefaultUIButton _backButton;
        public MatchMakerGroupPreview _groupPreview;
        public MatchMakerPlayerPreview _playerModelView;
        public RaidSettings raidSettings_0;
        public RaidSettings raidSettings_1;

        public void Awake()
        {
            _acceptButton?.OnClick.AddListener(() => method_22().HandleExceptions());
            // BACK leaves on the next frame, after every BACK listener has run.
            _backButton?.OnClick.AddListener(() => AsyncWorker.RunInMainTread(Close));
        }

        public void Show(RaidSettings raidSettings)
        {
            raidSettings_0 = raidSettings;
            gameObject.SetActive(true);
        }

        public void Close() => gameObject.SetActive(false);

        /// <summary>Accepts the raid: hands the settings to the application, which loads it.</summary>
        public Task method_22()
        {
            if (!TarkovApplication.Exist(out TarkovApplication application))
            {
                return Task.CompletedTask;
            }

            application._raidSettings = raidSettings_0;
            return application.method_41(raidSettings_0.TimeAndWeatherSettings, raidSettings_0.RaidMode == ERaidMode.Online);
        }
    }

    public class MatchMakerGroupPreview : MonoBehaviour
    {
        public MatchMakerPlayerPreview _playerPreviewTemplate;
        public MatchMakerComradePosition[] _comradesPositions = [];
    }

    /// <summary>A slot of the group preview; shows a placeholder while no member stands in it.</summary>
    public class MatchMakerComradePosition : MonoBehaviour
    {
        public GameObject _placeholder;

        public void TogglePlaceholder(bool visible)
        {
            if (_placeholder != null)
            {
                _placeholder.SetActive(visible);
            }
        }
    }

    public class MatchMakerPlayerPreview : MonoBehaviour
    {
        public PlayerModelView _playerModelView;
        public RawImage _playerVisualImage;
        public GroupPlayerViewModelClass groupPlayerViewModelClass_0;

        public string PlayerAid { get; set; }

        public Task Show(MatchmakerPlayerControllerClass matchmaker, RaidSettings raidSettings, GroupPlayerViewModelClass player)
        {
            // The member's model is rendered into the model view.
            if (_playerModelView == null)
            {
                throw new System.InvalidOperationException("The preview has no model view.");
            }

            groupPlayerViewModelClass_0 = player;
            gameObject.SetActive(true);
            return Task.CompletedTask;
        }

        public void Close()
        {
            groupPlayerViewModelClass_0 = null;
            gameObject.SetActive(false);
        }
    }
}

public class LocationSettingsClass
{
    public Dictionary<string, Location> locations = [];

    public class Location
    {
        public string Id;
        public string _Id;
    }
}

public class MainMenuControllerClass
{
    public RaidSettings raidSettings_0;

    public MatchmakerPlayerControllerClass MatchmakerPlayerControllerClass { get; set; }

    /// <summary>Next on the location screen: opens the raid confirmation screen.</summary>
    public void method_77() => Singleton<MenuUI>.Instance.MatchMakerAcceptScreen.Show(raidSettings_0);
}
