// Stand-in for the game's Assembly-CSharp: Comfort, Diz.Utils, the application and session, the profile and
// the basic EFT enums and helpers. Holds state only; the plug-in patches or reads it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using EFT.Communications;
using UnityEngine;

namespace Comfort.Common
{
    public static class Singleton<T> where T : class
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool Instantiated => _instance != null;

        public static void Create(T instance) => _instance = instance;

        public static void Release(T instance)
        {
            if (ReferenceEquals(_instance, instance))
            {
                _instance = null;
            }
        }
    }

    public interface IResult
    {
        bool Succeed { get; }

        string Error { get; }
    }

    public class Result<T> : IResult
    {
        public T Value;

        public string Error { get; set; }

        public bool Succeed => Error == null;
    }

    public sealed class SuccessfulResult : IResult
    {
        public static readonly IResult New = new SuccessfulResult();

        public bool Succeed => true;

        public string Error => null;
    }

    public sealed class FailedResult(string error) : IResult
    {
        public bool Succeed => false;

        public string Error { get; } = error;
    }
}

namespace Comfort.Unity
{
    // The menu bridge imports this namespace; nothing in it is used.
    public abstract class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
    }
}

namespace Diz.Utils
{
    public static class AsyncWorker
    {
        /// <summary>Queues the action for the next engine frame; the task completes when it has run.</summary>
        public static Task RunInMainTread(Action action)
        {
            TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            EngineStub.PostToMainThread(() =>
            {
                try
                {
                    action();
                    completion.SetResult();
                }
                catch (Exception exception)
                {
                    completion.SetException(exception);
                }
            });
            return completion.Task;
        }
    }
}

namespace JsonType
{
    public enum EDateTime
    {
        CURR,
        PAST
    }
}

namespace EFT.Communications
{
    public enum ENotificationDurationType
    {
        Default
    }
}

namespace EFT.Ballistics
{
    // The menu bridge imports this namespace; nothing in it is used.
    public class BallisticCollider : MonoBehaviour
    {
    }
}

namespace EFT.MovingPlatforms
{
    // The menu bridge imports this namespace; nothing in it is used.
    public class MovingPlatform : MonoBehaviour
    {
    }
}

namespace EFT
{
    public enum EPlayerSide
    {
        Usec = 1,
        Bear = 2,
        Savage = 4
    }

    public enum EMemberCategory
    {
        Default = 0,
        Developer = 1,
        UniqueId = 2,
        Trader = 4,
        Group = 8,
        System = 16
    }

    public class Profile
    {
        public string Id;
        public string AccountId;
        public InfoClass Info = new();
        public ProfileHealthClass Health = new();

        public PlayerVisualRepresentation GetVisualEquipmentState(bool clone) => new();
    }

    public class PlayerVisualRepresentation
    {
    }

    public abstract class ClientApplication<T>
    {
        public T Session { get; set; }
    }

    public class TarkovApplication : ClientApplication<ISession>
    {
        public MatchmakerPlayerControllerClass GClass3927_0;
        public MainMenuControllerClass mainMenuControllerClass;
        public RaidSettings _raidSettings;

        /// <summary>The settings of the raid whose loading <see cref="method_41"/> started.</summary>
        public RaidSettings StartedRaid;

        public MatchmakerPlayerControllerClass MatchmakerPlayerControllerClass => GClass3927_0;

        public MatchmakerPlayerControllerClass matchmakerPlayerController => GClass3927_0;

        public static bool Exist(out TarkovApplication application)
        {
            application = Singleton<ClientApplication<ISession>>.Instance as TarkovApplication;
            return application != null;
        }

        /// <summary>Starts loading the raid of <see cref="_raidSettings"/>.</summary>
        public Task method_41(TimeAndWeatherSettings timeAndWeather, bool isOnline)
        {
            _raidSettings.TimeAndWeatherSettings = timeAndWeather;
            StartedRaid = _raidSettings;
            return Task.CompletedTask;
        }

        /// <summary>The game's end of the raid <see cref="method_41"/> started, before it goes back to the menu.</summary>
        public void EndRaid() => StartedRaid = null;
    }
}

public interface ISession
{
    Profile Profile { get; }

    LocationSettingsClass LocationSettings { get; }
}

public class InfoClass
{
    public string Nickname;
    public int Level;
    public int PrestigeLevel;
    public EMemberCategory MemberCategory;
    public EMemberCategory SelectedMemberCategory;
    public EPlayerSide Side;
    public double SavageLockTime;
    public string GameVersion;
    public bool HasCoopExtension;
}

public class ProfileHealthClass
{
}

public static class GClass945
{
    public static string GetCorrectedNickname(Profile profile) => profile?.Info?.Nickname?.Trim();
}

public static class NotificationManagerClass
{
    /// <summary>Warnings shown so far, oldest first.</summary>
    public static readonly List<string> Warnings = [];

    public static void DisplayWarningNotification(string message, ENotificationDurationType duration = ENotificationDurationType.Default)
    {
        lock (Warnings)
        {
            Warnings.Add(message);
        }
    }
}

public static class EFTDateTimeClass
{
    public static DateTime Now => DateTime.UtcNow;
}

public static class TasksExtensions
{
    public static void HandleExceptions(this Task task)
        => task.ContinueWith(t => Console.Error.WriteLine(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
}
