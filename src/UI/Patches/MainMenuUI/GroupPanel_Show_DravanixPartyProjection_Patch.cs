/*
 * Harmony patches that answer the native matchmaking controller's group queries from the
 * DravanixParty manager and send its group actions (leave, disband, remove, transfer leadership,
 * invite accept and decline) to that manager. Every controller prefix returns true, so the native
 * method runs, when the bridge does not own menu group state; most also return true when there is
 * no current party. Otherwise the prefix sets the result and returns false, which skips the native
 * body. Showing the group panel captures the panel, resyncs the manager and refreshes the
 * projection before the native Show runs, and three patches hide the stock raid-entry button.
 */
using EFT.UI;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Party;
using HarmonyLib;
using SPT.Reflection.Patching;
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Dravanix.Core.UI.Patches.MainMenuUI;

/// <summary>
/// Captures the native group panel and re-projects the DravanixParty snapshot when it is shown.
/// </summary>
public sealed class GroupPanel_Show_DravanixPartyProjection_Patch : ModulePatch
{
	/// <summary>
	/// Passing the parameter types picks the exact Show overload that takes the matchmaker
	/// controller and the social network.
	/// </summary>
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(GroupPanel), nameof(GroupPanel.Show), new[]
		{
			typeof(MatchmakerPlayerControllerClass),
			typeof(SocialNetworkClass),
		});

	/// <summary>
	/// The panel is captured and the party resynced before projection so the native show renders
	/// current DravanixParty state.
	/// </summary>
	[PatchPrefix]
	public static void Prefix(GroupPanel __instance, MatchmakerPlayerControllerClass __0, SocialNetworkClass __1)
	{
		NativePartyPresentationBridge.CaptureNativeGroupPanel(__instance, __0, __1);
		// EnsureCreated means the manager exists even if this panel is the first thing to need it.
		// Resync runs before the refresh, so the projection reads the resynced snapshot and not an
		// older one.
		DravanixPartyManager.EnsureCreated().Resync();
		NativePartyPresentationBridge.RefreshCurrentPartyForNativeShow();
	}

	/// <summary>
	/// A postfix runs after the native Show body, so the suppression acts on the panel as Show left
	/// it.
	/// </summary>
	[PatchPostfix]
	public static void Postfix(GroupPanel __instance)
	{
		NativePartyPresentationBridge.SuppressStockGroupRaidEntry(__instance);
	}
}

/// <summary>
/// Suppresses the stock in-raid button on group panels.
/// </summary>
public sealed class BaseGroupPanel_CanShowInRaidButton_StockRaidEntrySuppression_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> AccessTools.PropertyGetter(typeof(BaseGroupPanel), nameof(BaseGroupPanel.CanShowInRaidButton));

	/// <summary>
	/// The original getter still runs, but its value is always replaced with false.
	/// </summary>
	[PatchPostfix]
	public static void Postfix(ref bool __result)
	{
		__result = false;
	}
}

/// <summary>
/// Runs the suppression again after every native UpdateRaidReadyButton call, so each update of the
/// button is followed by suppression.
/// </summary>
public sealed class BaseGroupPanel_UpdateRaidReadyButton_StockRaidEntrySuppression_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(BaseGroupPanel), nameof(BaseGroupPanel.UpdateRaidReadyButton));

	[PatchPostfix]
	public static void Postfix(BaseGroupPanel __instance)
	{
		NativePartyPresentationBridge.SuppressStockGroupRaidEntry(__instance);
	}
}

/// <summary>
/// Native lobby matching consumes GroupPlayers, GroupId, IsInGroup and related properties directly.
/// This is a display projection only: the backend/session lifecycle remains in DravanixPartyManager.
/// </summary>
public sealed class MatchmakerPlayersController_GroupPlayers_DravanixParty_Patch : ModulePatch
{
	/// <summary>
	/// The getter is looked up on the closed generic controller type; the lookup yields null if
	/// that type cannot be found by name.
	/// </summary>
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetPropertyGetter("GroupPlayers");

	[PatchPrefix]
	public static bool Prefix(ref GClass1628<GroupPlayerViewModelClass> __result)
	{
		if (!NativePartyPresentationBridge.OwnsMenuGroupState)
		{
			return true;
		}

		// This check uses ownership only, so the backend list is returned even when there is no
		// current party.
		__result = DravanixBackendUtils.GroupPlayers;
		return false;
	}
}

public sealed class MatchmakerPlayersController_GroupId_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetPropertyGetter("GroupId");

	[PatchPrefix]
	public static bool Prefix(ref string __result)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// With ownership and a party, the native group ID becomes the DravanixParty party ID.
		__result = manager.CurrentParty.PartyId;
		return false;
	}
}

public sealed class MatchmakerPlayersController_IsMeInGroup_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetPropertyGetter("IsMeInGroup");

	[PatchPrefix]
	public static bool Prefix(ref bool __result)
	{
		if (!NativePartyPresentationBridge.OwnsMenuGroupState)
		{
			return true;
		}

		// The result is true exactly when the manager holds a current party, whatever the native
		// group state is.
		__result = DravanixPartyManager.EnsureCreated().CurrentParty is not null;
		return false;
	}
}

public sealed class MatchmakerPlayersController_IsLeader_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetPropertyGetter("IsLeader");

	[PatchPrefix]
	public static bool Prefix(ref bool __result)
	{
		if (!NativePartyPresentationBridge.OwnsMenuGroupState)
		{
			return true;
		}

		// Leadership comes only from the manager's local-leader flag.
		__result = DravanixPartyManager.EnsureCreated().IsLocalLeader;
		return false;
	}
}

public sealed class MatchmakerPlayersController_GroupIsFull_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetPropertyGetter("GroupIsFull");

	[PatchPrefix]
	public static bool Prefix(ref bool __result)
	{
		if (!NativePartyPresentationBridge.OwnsMenuGroupState)
		{
			return true;
		}

		// While menu group state is owned, the group is never reported as full, so native fullness
		// checks never block.
		__result = false;
		return false;
	}
}

public sealed class MatchmakerPlayersController_IsInGroup_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetMethod("IsInGroup", typeof(string));

	[PatchPrefix]
	public static bool Prefix(string profileAid, ref bool __result)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// Membership is checked only against the DravanixParty snapshot, by native ID.
		__result = manager.FindMemberByNativeId(profileAid) is not null;
		return false;
	}
}

public sealed class MatchmakerPlayersController_LeaveGroup_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetMethod("LeaveGroup");

	[PatchPrefix]
	public static bool Prefix(ref System.Threading.Tasks.Task __result)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// The native caller receives a task that completes true on success and false on failure;
		// the failure reason is dropped. TrySetResult will not throw if a second completion is
		// attempted.
		var completion = new System.Threading.Tasks.TaskCompletionSource<bool>();
		manager.LeaveParty(
			() => completion.TrySetResult(true),
			reason => completion.TrySetResult(false));
		__result = completion.Task;
		return false;
	}
}

public sealed class MatchmakerPlayersController_DisbandGroup_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetMethod("DisbandGroup", typeof(Action));

	[PatchPrefix]
	public static bool Prefix(Action callback)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// Only success is forwarded to the native callback, and it goes through the bridge; no
		// failure handler is passed.
		manager.DisbandParty(
			() => NativePartyPresentationBridge.RunNativeSuccessCallback(callback),
			null);
		return false;
	}
}

public sealed class MatchmakerPlayersController_RemovePlayer_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetMethod("RemovePlayerFromGroup", typeof(string), typeof(Action));

	[PatchPrefix]
	public static bool Prefix(string playerAid, Action callback)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// Native calls name players by account ID, but KickMember needs the member's session ID,
		// so the player is first mapped through the party snapshot.
		var member = manager.FindMemberByNativeId(playerAid);
		if (member is null)
		{
			DravanixGlobals.LogWarning($"[Dravanix Party] Native remove-member target could not be mapped: {playerAid}");
			// An unmapped target still returns false, so the native removal is skipped and the
			// callback is not run.
			return false;
		}

		manager.KickMember(
			member.SessionId,
			() => NativePartyPresentationBridge.RunNativeSuccessCallback(callback),
			null);
		return false;
	}
}

public sealed class MatchmakerPlayersController_TransferLeadership_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> NativePartyControllerTargets.GetMethod("TransferLeadership", typeof(string), typeof(Action));

	[PatchPrefix]
	public static bool Prefix(string newLeaderAid, Action callback)
	{
		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		if (!NativePartyPresentationBridge.OwnsMenuGroupState || manager.CurrentParty is null)
		{
			return true;
		}

		// The new leader is mapped from native ID to session ID, as in the remove-player patch.
		var member = manager.FindMemberByNativeId(newLeaderAid);
		if (member is null)
		{
			DravanixGlobals.LogWarning($"[Dravanix Party] Native leadership target could not be mapped: {newLeaderAid}");
			// On an unmapped target the native transfer is skipped as well.
			return false;
		}

		manager.TransferLeadership(
			member.SessionId,
			() => NativePartyPresentationBridge.RunNativeSuccessCallback(callback),
			null);
		return false;
	}
}

public sealed class GroupInviteWindow_Show_DravanixParty_Patch : ModulePatch
{
	/// <summary>
	/// The Show overload that takes a single invitation object.
	/// </summary>
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(GroupInviteWindow), nameof(GroupInviteWindow.Show), new[] { typeof(GClass1413) });

	[PatchPostfix]
	public static void Postfix(GroupInviteWindow __instance, object[] __args)
	{
		// The invitation is read from the raw argument array; a missing or differently typed first
		// argument leaves the native window as it is.
		if (__args is null || __args.Length == 0 || __args[0] is not GClass1413 invitation)
		{
			return;
		}

		// The ready-up prompt takes precedence; when it claims the window, the party invite
		// rewiring is not applied.
		if (Dravanix.Core.UI.Patches.MatchmakerAcceptScreen.PartyReadyUpBridge.TryRewireReadyPrompt(__instance, invitation))
		{
			return;
		}

		NativePartyPresentationBridge.RewireNativeInviteWindow(__instance, invitation);
	}
}

/// <summary>
/// Routes native group-invite accept/decline on the concrete profile endpoint through the
/// DravanixParty manager; invites it does not handle fall through.
/// </summary>
public sealed class ConcreteProfileEndpoint_AcceptGroupInvite_DravanixParty_Patch : ModulePatch
{
	/// <summary>
	/// The endpoint type is resolved by name, and the target is null when it is absent.
	/// </summary>
	protected override MethodBase GetTargetMethod()
	{
		var controllerType = AccessTools.TypeByName("GClass2321");
		return controllerType != null
			? AccessTools.Method(controllerType, "AcceptGroupInvite")
			: null;
	}

	/// <summary>
	/// Priority.First runs this prefix ahead of other prefixes. The bridge result is negated: an
	/// invite it handles skips the native accept.
	/// </summary>
	[PatchPrefix]
	[HarmonyPriority(Priority.First)]
	public static bool Prefix(object[] __args)
	{
		// The first argument is taken as the invite ID, or null if it is missing or not a string;
		// true selects accept.
		return !NativePartyPresentationBridge.TryHandleNativeAcceptDecline(
			__args is { Length: > 0 } ? __args[0] as string : null,
			true);
	}
}

public sealed class ConcreteProfileEndpoint_DeclineGroupInvite_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
	{
		var controllerType = AccessTools.TypeByName("GClass2321");
		return controllerType != null
			? AccessTools.Method(controllerType, "DeclineGroupInvite")
			: null;
	}

	[PatchPrefix]
	[HarmonyPriority(Priority.First)]
	public static bool Prefix(object[] __args)
	{
		// False selects decline, routed through the same bridge method as accept.
		return !NativePartyPresentationBridge.TryHandleNativeAcceptDecline(
			__args is { Length: > 0 } ? __args[0] as string : null,
			false);
	}
}
