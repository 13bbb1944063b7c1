// Stand-in for the game's Assembly-CSharp: friends and chat (social network, invite-to-group popup) and the
// backend session that answers group invites. Holds state only; the plug-in patches or reads it.
using System;
using System.Threading.Tasks;
using ChatShared;
using Comfort.Common;
using EFT;
using UnityEngine;

namespace ChatShared
{
    public class ChatMemberInfo
    {
        public string Nickname;
    }

    public class UpdatableChatMember
    {
        public string Id;
        public string AccountId;
        public ChatMemberInfo Info;
    }

    /// <summary>The chat server connection.</summary>
    public interface IChatInteractions
    {
        void GetFriendsList(Action<Result<GClass1055>> callback);
    }
}

namespace EFT.UI.Chat
{
    public class ChatInvitePlayersPanel : MonoBehaviour
    {
        public void Show() => gameObject.SetActive(true);
    }
}

namespace UI.Matchmaker.Group
{
    /// <summary>The Invite-to-group popup listing the friends.</summary>
    public class FriendListInvitePlayerPanel : MonoBehaviour
    {
        public GClass1628<UpdatableChatMember> gclass1628_0;

        public void Show(GClass1628<UpdatableChatMember> friendsList)
        {
            gclass1628_0 = friendsList;
            gameObject.SetActive(true);
        }

        public void Close() => gameObject.SetActive(false);
    }
}

/// <summary>Friends list answer of the chat server.</summary>
public class GClass1055
{
    public UpdatableChatMember[] Friends = [];
}

public class SocialNetworkClass
{
    public GClass1628<UpdatableChatMember> FriendsList { get; } = new();

    /// <summary>Connects to the chat server and loads the friends list.</summary>
    public void method_1(IChatInteractions chatInteractions)
    {
        chatInteractions.GetFriendsList(method_13);
    }

    /// <summary>Applies a friends list answer.</summary>
    public void method_13(Result<GClass1055> result)
    {
        if (result.Succeed)
        {
            FriendsList.Clear();
            FriendsList.AddRange(result.Value.Friends);
        }
    }

    public Task AcceptAllFriendRequests() => Task.CompletedTask;
}

/// <summary>The backend session (profile endpoint).</summary>
public class GClass2321 : ISession
{
    public Profile Profile { get; set; }

    public LocationSettingsClass LocationSettings { get; set; }

    public void SendGroupInvite(string accountId, bool notify, Action callback) => callback?.Invoke();

    public void AcceptGroupInvite(string inviteId, Action callback) => callback?.Invoke();

    public void DeclineGroupInvite(string inviteId, Action callback) => callback?.Invoke();
}
