// Stand-in for the game's Assembly-CSharp: main menu, group panel, group and matchmaker controllers, player context
// menu and the group invite window. Holds state only; the plug-in patches or reads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Comfort.Common;
using EFT;
using EFT.UI;
using EFT.UI.Matchmaker;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace EFT.UI
{
    public class DefaultUIButton : MonoBehaviour
    {
        public UnityEvent OnClick = new();

        public bool Interactable { get; set; } = true;

        public int HeaderSize { get; set; }

        public void SetHeaderText(string text, int size)
        {
            HeaderSize = size;
            TMP_Text label = GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = text;
            }
        }

        public void SetEnabledTooltip(string text, bool localize)
        {
        }

        public void SetDisabledTooltip(string text, bool localize)
        {
        }
    }

    public class MenuScreen : MonoBehaviour
    {
        public DefaultUIButton _mainButton;
        public DefaultUIButton _inRaidButton;

        /// <summary>Shows the menu, full or minimized.</summary>
        public void method_9(bool minimized) => gameObject.SetActive(true);
    }

    public class CommonUI : MonoBehaviour
    {
        public MenuScreen MenuScreen;
    }

    public class MenuUI : MonoBehaviour
    {
        public MatchmakerTimeHasCome MatchmakerTimeHasCome;
        public MatchMakerAcceptScreen MatchMakerAcceptScreen;
        public GroupInviteWindow GroupInviteWindow;
    }

    public class BaseGroupPanel : MonoBehaviour
    {
        public Button _inRaidButton;
        public MatchmakerPlayerControllerClass matchmakerPlayerControllerClass_0;

        public bool CanShowInRaidButton => matchmakerPlayerControllerClass_0 != null && matchmakerPlayerControllerClass_0.IsMeInGroup;

        public void UpdateRaidReadyButton()
        {
            if (_inRaidButton != null)
            {
                _inRaidButton.gameObject.SetActive(CanShowInRaidButton);
            }
        }
    }

    public class GroupPanel : BaseGroupPanel
    {
        public void Show(MatchmakerPlayerControllerClass matchmaker, SocialNetworkClass socialNetwork)
        {
            matchmakerPlayerControllerClass_0 = matchmaker;
            gameObject.SetActive(true);
            UpdateRaidReadyButton();
        }
    }

    public class GroupInviteWindow : MonoBehaviour
    {
        public DefaultUIButton _acceptButton;
        public DefaultUIButton _cancelButton;
        public Button _closeButton;
        public GClass1413 gclass1413_0;

        public DefaultUIButton AcceptButton => _acceptButton;

        public Button CloseButton => _closeButton;

        /// <summary>Opens the window for the invite; accept and decline answer it through the session.</summary>
        public void Show(GClass1413 invite)
        {
            gclass1413_0 = invite;
            gameObject.SetActive(true);
            _acceptButton?.OnClick.RemoveAllListeners();
            _acceptButton?.OnClick.AddListener(() => method_1(true));
            _cancelButton?.OnClick.RemoveAllListeners();
            _cancelButton?.OnClick.AddListener(() => method_1(false));
            _closeButton?.onClick.RemoveAllListeners();
            _closeButton?.onClick.AddListener(() => method_1(false));
        }

        public void method_1(bool accept)
        {
            Close();
            if (TarkovApplication.Exist(out TarkovApplication application) && application.Session is GClass2321 session)
            {
                if (accept)
                {
                    session.AcceptGroupInvite(gclass1413_0.Id, null);
                }
                else
                {
                    session.DeclineGroupInvite(gclass1413_0.Id, null);
                }
            }
        }

        public void Close() => gameObject.SetActive(false);
    }
}

namespace EFT.UI.Matchmaker
{
    public class MatchmakerTimeHasCome : MonoBehaviour
    {
        public PartyInfoPanel _partyInfoPanel;
    }

    public class PartyInfoPanel : MonoBehaviour
    {
        public GClass1628<GroupPlayerViewModelClass> gclass1628_0;
        public Profile profile_0;

        public void Show(GClass1628<GroupPlayerViewModelClass> players, Profile profile, bool inRaid)
        {
            gclass1628_0 = players;
            profile_0 = profile;
            gameObject.SetActive(true);
        }

        public void SetEquipmentViewClicksAvailable(bool available)
        {
        }

        public void Close() => gameObject.SetActive(false);
    }
}

namespace EFT.UI.InventoryScreen
{
    /// <summary>Controller of the stash (inventory) screen.</summary>
    public class GClass3871
    {
        public bool InRaid;

        public void ShowAction()
        {
        }
    }
}

/// <summary>Observable list of the game.</summary>
public class GClass1628<T> : List<T>
{
    public GClass1628()
    {
    }

    public GClass1628(IEnumerable<T> items) : base(items)
    {
    }
}

public class GClass1410
{
    public string Nickname;
    public string SavageNickname;
    public int Level;
    public int PrestigeLevel;
    public EMemberCategory MemberCategory;
    public EMemberCategory SelectedMemberCategory;
    public EPlayerSide Side;
    public double SavageLockTime;
    public string GameVersion;
    public bool HasCoopExtension;
    public ProfileHealthClass Health;
}

public class GroupPlayerDataClass
{
    public string AccountId;
    public string Id;
    public bool IsLeader;
    public bool IsReady;
    public bool LookingForGroup;
    public GClass1410 Info;
    public PlayerVisualRepresentation PlayerVisualRepresentation;
}

public class GroupPlayerViewModelClass(GroupPlayerDataClass data)
{
    public GroupPlayerDataClass GroupPlayerDataClass { get; } = data;

    public PlayerVisualRepresentation PlayerVisualRepresentation { get; set; }

    public string AccountId => GroupPlayerDataClass.AccountId;
}

public class PartyInviteClass
{
    public string Id;
    public string RequestId;
    public string From;
    public string To;
    public GroupPlayerDataClass FromProfile;
    public GroupPlayerDataClass[] Members;
}

public class GClass1413 : PartyInviteClass
{
}

/// <summary>Group state of the matchmaker.</summary>
public class GClass3926<T>
{
    public GClass1628<GroupPlayerViewModelClass> gclass1628_0 = new();

    public string GroupId { get; set; }

    public bool IsLeader { get; set; } = true;

    public GClass1628<GroupPlayerViewModelClass> GroupPlayers => gclass1628_0;

    public bool IsMeInGroup => gclass1628_0.Count > 1;

    public bool GroupIsFull => gclass1628_0.Count >= 5;

    public bool IsInGroup(string profileAid) => gclass1628_0.Any(player => player.AccountId == profileAid);

    public Task LeaveGroup()
    {
        method_0();
        return Task.CompletedTask;
    }

    public void DisbandGroup(Action callback)
    {
        method_0();
        callback?.Invoke();
    }

    public void RemovePlayerFromGroup(string playerAid, Action callback)
    {
        gclass1628_0.RemoveAll(player => player.AccountId == playerAid);
        callback?.Invoke();
    }

    public void TransferLeadership(string newLeaderAid, Action callback)
    {
        IsLeader = false;
        callback?.Invoke();
    }

    public void method_0()
    {
        gclass1628_0.Clear();
        GroupId = null;
        IsLeader = true;
    }
}

public class MatchmakerPlayerControllerClass : GClass3926<RaidSettings>
{
    public DateTime MatchingStartTime { get; set; }

    /// <summary>
    /// Sends no request and only runs the callback, unlike the game's matchmaker, which sends the
    /// invite to the backend.
    /// </summary>
    public void SendInvite(string accountId, bool notify, Action callback) => callback?.Invoke();

    /// <summary>Opens the menu's group invite window for the invite.</summary>
    public void ShowInviteInGroupWindow(PartyInviteClass invite)
    {
        Singleton<MenuUI>.Instance.GroupInviteWindow.Show(invite as GClass1413 ?? new GClass1413
        {
            Id = invite.Id,
            RequestId = invite.RequestId,
            From = invite.From,
            To = invite.To,
            FromProfile = invite.FromProfile,
            Members = invite.Members
        });
    }
}

public enum ERaidPlayerButton
{
    Matchmaking_Invite,
    Matchmaking_OpenProfile,
    Matchmaking_RemoveFromGroup,
    Matchmaking_TransferLeadership,
    Matchmaking_CeaseMyself
}

/// <summary>Right-click menu over a player in the group panel.</summary>
public class ContextInteractionsClass(GroupPlayerDataClass data, MatchmakerPlayerControllerClass matchmaker)
{
    public GroupPlayerDataClass GroupPlayerDataClass => data;

    public bool IsActive(ERaidPlayerButton button) => button switch
    {
        ERaidPlayerButton.Matchmaking_Invite => !matchmaker.IsInGroup(data.AccountId),
        ERaidPlayerButton.Matchmaking_OpenProfile => true,
        ERaidPlayerButton.Matchmaking_CeaseMyself => matchmaker.IsMeInGroup,
        _ => matchmaker.IsLeader && matchmaker.IsInGroup(data.AccountId)
    };

    public IResult IsInteractive(ERaidPlayerButton button)
        => IsActive(button) ? SuccessfulResult.New : new FailedResult(button + " is not available");

    public void ExecuteInteractionInternal(ERaidPlayerButton button)
    {
        switch (button)
        {
            case ERaidPlayerButton.Matchmaking_Invite:
                // A menu opened outside the group screen has no matchmaker and sends nothing.
                matchmaker?.SendInvite(data.AccountId, false, null);
                break;
            case ERaidPlayerButton.Matchmaking_RemoveFromGroup:
                matchmaker.RemovePlayerFromGroup(data.AccountId, null);
                break;
            case ERaidPlayerButton.Matchmaking_TransferLeadership:
                matchmaker.TransferLeadership(data.AccountId, null);
                break;
            case ERaidPlayerButton.Matchmaking_CeaseMyself:
                matchmaker.LeaveGroup();
                break;
        }
    }
}
