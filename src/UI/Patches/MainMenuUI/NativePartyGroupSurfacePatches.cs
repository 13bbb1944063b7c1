/*
 * Routes native group invites and context-menu party actions through the DravanixParty manager.
 * Two native invite entry points share one handler. While the main menu is active, that handler
 * blocks the native request in every normal path and, when the target is valid, sends the
 * manager's invite instead; any exception lets the native call run. Context-menu patches override
 * active and interactive state from the party snapshot. An invite run from the context menu opens
 * a numbered probe. If no native SendInvite marks that probe observed within 250 ms, a fallback
 * invite is sent on the main thread after eligibility is checked again.
 */
using System.Reflection;
using EFT.UI;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Models.Party;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using Dravanix.Core.UI.Custom;
using HarmonyLib;
using SPT.Reflection.Patching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Dravanix.Core.UI.Patches.MainMenuUI;

internal static class NativePartyControllerTargets
{
	/// <summary>
	/// Resolved by name and closed over RaidSettings on every access; null when the generic type
	/// cannot be found.
	/// </summary>
	private static Type ClosedControllerType
		=> AccessTools.TypeByName("GClass3926`1")?.MakeGenericType(typeof(EFT.RaidSettings));

	internal static MethodBase GetPropertyGetter(string propertyName)
	{
		Type closedController = ClosedControllerType;
		return closedController is null ? null : AccessTools.PropertyGetter(closedController, propertyName);
	}

	internal static MethodBase GetMethod(string methodName, params Type[] parameterTypes)
	{
		Type closedController = ClosedControllerType;
		return closedController is null ? null : AccessTools.Method(closedController, methodName, parameterTypes);
	}
}

internal static class NativePersistentPartyBridge
{
	internal static bool HandleMatchmakerSendInvite(object[] args)
		=> HandleInvite(args, "Native Matchmaker SendInvite");

	internal static bool HandleNativeSendGroupInvite(object[] args)
		=> HandleInvite(args, "Native profile-endpoint SendGroupInvite");

	/// <summary>
	/// Returns a Harmony prefix verdict: true lets the native invite run, false skips it. True is
	/// returned only when the main menu is missing or inactive, or when an exception is caught.
	/// </summary>
	private static bool HandleInvite(object[] args, string source)
	{
		if (MainMenuUIScript.Instance == null || !MainMenuUIScript.Instance.isActiveAndEnabled)
		{
			return true;
		}

		try
		{
			// Argument 0 is the target account ID; argument 2, if it is a delegate, is passed to
			// the manager as the clipboard fallback.
			string accountId = args is { Length: > 0 } ? args[0] as string : null;
			Delegate nativeClipboardFallback = args is { Length: > 2 } ? args[2] as Delegate : null;
			// The probe is marked before any validation. That way a pending context-menu probe for
			// this account counts as observed even when the invite is then suppressed, and the
			// fallback does not send a second invite.
			NativePartyContextInteractionBridge.MarkNativeInviteDispatchObserved(accountId);
			if (string.IsNullOrWhiteSpace(accountId))
			{
				DravanixGlobals.LogWarning($"[Dravanix Party] {source} supplied no account ID; blocked the dead EFT matchmaking request.");
				return false;
			}

			// Eligibility is enforced only after a snapshot exists; with no snapshot, every
			// account passes this check.
			if (NativePartyInviteEligibilityCache.HasSnapshot
				&& !NativePartyInviteEligibilityCache.IsEligibleAccount(accountId))
			{
				DravanixGlobals.LogInfo($"[Dravanix Party] {source} suppressed for account/AID {accountId}: player is no longer in the current friends list.");
				NotificationManagerClass.DisplayWarningNotification(
					"That player is no longer on your friends list.",
					EFT.Communications.ENotificationDurationType.Default);
				// The open invite panel is refreshed so it stops offering the player who was
				// removed from the friends list.
				FriendListInvitePlayerPanel_DravanixPartyFriends_Patch.RefreshOpenPanelForFriendListChange();
				return false;
			}

			DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
			// An invite to a player already in the party is swallowed without reaching the
			// manager.
			if (manager.IsMemberByNativeId(accountId))
			{
				DravanixGlobals.LogInfo($"[Dravanix Party] {source} suppressed for account/AID {accountId}: player is already in this party.");
				return false;
			}

			DravanixGlobals.LogInfo($"[Dravanix Party] {source} intercepted for account/AID {accountId}.");
			manager.InviteByAccountId(accountId, nativeClipboardFallback);
			return false;
		}
		catch (Exception exception)
		{
			// Failing open returns true, so the native SendInvite runs as if this patch were
			// absent.
			DravanixGlobals.LogWarning($"[Dravanix Party] {source} bridge failed open: {exception.Message}");
			return true;
		}
	}
}

/// <summary>
/// Routes native Matchmaker invites through the DravanixParty manager.
/// </summary>
public sealed class MatchmakerPlayersController_SendInvite_DravanixParty_Patch : ModulePatch
{
	/// <summary>
	/// The concrete controller's SendInvite(string, bool, Action) is preferred. Otherwise the same
	/// signature is taken from the generic controller closed over the name-resolved RaidSettings
	/// type.
	/// </summary>
	protected override MethodBase GetTargetMethod()
	{
		Type matchmakerController = AccessTools.TypeByName("MatchmakerPlayerControllerClass");
		MethodInfo concreteMethod = matchmakerController is null
			? null
			: AccessTools.Method(matchmakerController, "SendInvite", new[] { typeof(string), typeof(bool), typeof(Action) });
		if (concreteMethod is not null)
		{
			return concreteMethod;
		}

		Type controllerType = AccessTools.TypeByName("GClass3926`1");
		Type raidSettings = AccessTools.TypeByName("EFT.RaidSettings");
		if (controllerType is null || raidSettings is null)
		{
			return null;
		}

		return AccessTools.Method(
			controllerType.MakeGenericType(raidSettings),
			"SendInvite",
			new[] { typeof(string), typeof(bool), typeof(Action) });
	}

	[PatchPrefix]
	[HarmonyPriority(Priority.First)]
	public static bool Prefix(object[] __args)
		=> NativePersistentPartyBridge.HandleMatchmakerSendInvite(__args);
}

/// <summary>
/// Routes SendGroupInvite on the concrete profile endpoint type through the DravanixParty manager.
/// </summary>
public sealed class ConcreteProfileEndpoint_SendGroupInvite_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
	{
		Type endpointType = AccessTools.TypeByName("GClass2321");
		return endpointType is null ? null : AccessTools.Method(endpointType, "SendGroupInvite");
	}

	[PatchPrefix]
	[HarmonyPriority(Priority.First)]
	public static bool Prefix(object[] __args)
		=> NativePersistentPartyBridge.HandleNativeSendGroupInvite(__args);
}

/// <summary>
/// Probes map a generation number to an invite attempt. They are guarded by ProbeSync because the
/// fallback reads them on a thread-pool thread while native SendInvite marks them from the calling
/// thread.
/// </summary>
internal static class NativePartyContextInteractionBridge
{
	private static readonly object ProbeSync = new();
	private static readonly Dictionary<int, InviteDispatchProbe> InviteDispatchProbes = [];
	/// <summary>
	/// The counter is pre-incremented, so the first probe is 1 and 0 can mean no probe;
	/// QueueNativeInviteDispatchFallback ignores 0 and below.
	/// </summary>
	private static int _nextProbeGeneration;

	private sealed class InviteDispatchProbe
	{
		public int Generation;
		public string AccountId;
		public bool Observed;
	}

	/// <summary>
	/// All four must hold: the main menu exists and is active, the client is not headless, and the
	/// player is not in a raid.
	/// </summary>
	private static bool CanOwnContextInteractions
		=> MainMenuUIScript.Instance != null
			&& MainMenuUIScript.Instance.isActiveAndEnabled
			&& !DravanixBackendUtils.IsHeadless
			&& !DravanixGlobals.IsInRaid;

	private static DravanixPartyMemberSnapshot ResolvePartyMember(
		DravanixPartyManager manager,
		GroupPlayerDataClass data)
	{
		if (manager is null || data is null)
		{
			return null;
		}

		// Prefer AccountId; Id is only a fallback probe.
		return manager.FindMemberByNativeId(data.AccountId) ?? manager.FindMemberByNativeId(data.Id);
	}

	/// <summary>
	/// A target is a candidate if it has an account ID, passes the friends-list snapshot when one
	/// exists, and is not already a member. The local player must also be alone or leading.
	/// Example: a party member who is not leader gets false for every target.
	/// </summary>
	private static bool IsNativeInviteCandidate(
		DravanixPartyManager manager,
		GroupPlayerDataClass data)
	{
		if (!CanOwnContextInteractions || manager is null || data is null)
		{
			return false;
		}

		string accountId = data.AccountId;
		if (string.IsNullOrWhiteSpace(accountId))
		{
			return false;
		}

		if (NativePartyInviteEligibilityCache.HasSnapshot
			&& !NativePartyInviteEligibilityCache.IsEligibleAccount(accountId))
		{
			return false;
		}

		// Both the account ID and the plain ID are checked for existing membership.
		if (manager.IsMemberByNativeId(accountId, data.Id))
		{
			return false;
		}

		return manager.CurrentParty is null || manager.IsLocalLeader;
	}

	internal static bool TryResolveActiveState(
		ContextInteractionsClass context,
		ERaidPlayerButton interaction,
		out bool active)
	{
		// Returning true means the caller should use active; false leaves the native result
		// untouched.
		active = false;
		if (!CanOwnContextInteractions || context is null)
		{
			return false;
		}

		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		GroupPlayerDataClass data = context.GroupPlayerDataClass;

		// Invite is decided even without a party, so a solo player can invite.
		if (interaction == ERaidPlayerButton.Matchmaking_Invite)
		{
			active = IsNativeInviteCandidate(manager, data);
			return true;
		}

		// All other interactions defer to native logic when there is no party.
		if (manager.CurrentParty is null)
		{
			return false;
		}

		DravanixPartyMemberSnapshot targetMember = ResolvePartyMember(manager, data);
		// The target counts as local when its session ID matches the local session ordinally; a
		// target that cannot be mapped is neither local nor remote.
		bool targetIsLocal = targetMember is not null
			&& string.Equals(targetMember.SessionId, manager.LocalSessionId, StringComparison.Ordinal);
		bool targetIsRemote = targetMember is not null && !targetIsLocal;

		switch (interaction)
		{
			// Open Profile is active only on the local player's own entry.
			case ERaidPlayerButton.Matchmaking_OpenProfile:
				active = targetIsLocal;
				return true;
			case ERaidPlayerButton.Matchmaking_RemoveFromGroup:
				active = manager.IsLocalLeader && targetIsRemote;
				return true;
			case ERaidPlayerButton.Matchmaking_TransferLeadership:
				active = manager.IsLocalLeader && targetIsRemote;
				return true;
			// Cease Myself is active only for the leader on their own entry.
			case ERaidPlayerButton.Matchmaking_CeaseMyself:
				active = manager.IsLocalLeader && targetIsLocal;
				return true;
			// Interactions not listed here return false, so the native state stands.
			default:
				return false;
		}
	}

	/// <summary>
	/// Returns the new probe's generation, or 0 when the context is null or the target is not an
	/// invite candidate.
	/// </summary>
	internal static int BeginNativeInviteDispatchProbe(ContextInteractionsClass context)
	{
		if (context is null)
		{
			return 0;
		}

		DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
		GroupPlayerDataClass data = context.GroupPlayerDataClass;
		if (!IsNativeInviteCandidate(manager, data))
		{
			return 0;
		}

		string accountId = data.AccountId;
		lock (ProbeSync)
		{
			int generation = ++_nextProbeGeneration;
			InviteDispatchProbes[generation] = new InviteDispatchProbe { Generation = generation, AccountId = accountId };
			return generation;
		}
	}

	internal static void MarkNativeInviteDispatchObserved(string accountId)
	{
		if (string.IsNullOrWhiteSpace(accountId))
		{
			return;
		}

		lock (ProbeSync)
		{
			// Every probe for the account is marked, so two pending probes for the same player are
			// both satisfied by one dispatch.
			foreach (InviteDispatchProbe probe in InviteDispatchProbes.Values)
			{
				if (string.Equals(probe.AccountId, accountId, StringComparison.Ordinal))
				{
					probe.Observed = true;
				}
			}
		}
	}

	internal static void QueueNativeInviteDispatchFallback(int generation)
	{
		if (generation <= 0)
		{
			return;
		}

		// Fire-and-forget: the wait and the probe check run on the thread pool, and the main
		// thread is not blocked.
		_ = Task.Run(async () =>
		{
			InviteDispatchProbe probe;
			await Task.Delay(250).ConfigureAwait(false);
			lock (ProbeSync)
			{
				if (!InviteDispatchProbes.TryGetValue(generation, out probe))
				{
					return;
				}

				// The probe is removed before the observed check, so each generation is acted on
				// at most once and the map does not keep finished probes.
				InviteDispatchProbes.Remove(generation);
				if (probe.Observed)
				{
					return;
				}
			}

			// Manager and UI work is moved to the main thread. Candidacy is checked again because
			// membership, friends or leadership may have changed during the 250 ms wait.
			Diz.Utils.AsyncWorker.RunInMainTread(() =>
			{
				DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
				if (!CanOwnContextInteractions
					|| string.IsNullOrWhiteSpace(probe.AccountId)
					|| manager.IsMemberByNativeId(probe.AccountId))
				{
					return;
				}

				if (NativePartyInviteEligibilityCache.HasSnapshot
					&& !NativePartyInviteEligibilityCache.IsEligibleAccount(probe.AccountId))
				{
					return;
				}

				if (manager.CurrentParty is not null && !manager.IsLocalLeader)
				{
					return;
				}

				DravanixGlobals.LogWarning($"[Dravanix Party] Native InviteInGroup for account/AID {probe.AccountId} did not reach SendInvite; using the authoritative DravanixParty invite fallback.");
				manager.InviteByAccountId(probe.AccountId);
			});
		});
	}
}

/// <summary>
/// Presents the native context-menu interactions over DravanixParty state.
/// INVITE is available when the target can be invited and the local
/// player is alone or leads. Leadership and removal are leader-only; opening a
/// profile remains local-only.
/// </summary>
public sealed class ContextInteractionsClass_IsActive_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(ContextInteractionsClass), "IsActive", new[] { typeof(ERaidPlayerButton) });

	/// <summary>
	/// Priority.Last runs this postfix after other postfixes, so its resolved value is the one that
	/// remains.
	/// </summary>
	[PatchPostfix]
	[HarmonyPriority(Priority.Last)]
	public static void Postfix(ContextInteractionsClass __instance, ERaidPlayerButton __0, ref bool __result)
	{
		if (!NativePartyContextInteractionBridge.TryResolveActiveState(__instance, __0, out bool active))
		{
			return;
		}

		__result = active;
	}
}

/// <summary>
/// Interactions resolved as active are reported as interactive too.
/// </summary>
public sealed class ContextInteractionsClass_IsInteractive_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(ContextInteractionsClass), "IsInteractive", new[] { typeof(ERaidPlayerButton) });

	[PatchPostfix]
	[HarmonyPriority(Priority.Last)]
	public static void Postfix(ContextInteractionsClass __instance, ERaidPlayerButton __0, ref Comfort.Common.IResult __result)
	{
		if (!NativePartyContextInteractionBridge.TryResolveActiveState(__instance, __0, out bool active) || !active)
		{
			return;
		}

		// Only active interactions are forced to success; inactive or unresolved ones keep the
		// native result.
		__result = Comfort.Common.SuccessfulResult.New;
	}
}

/// <summary>
/// Tracks a native context-menu INVITE and falls back to the DravanixParty invite when the
/// native dispatch is not observed.
/// </summary>
public sealed class ContextInteractionsClass_ExecuteInvite_DravanixParty_Patch : ModulePatch
{
	protected override MethodBase GetTargetMethod()
		=> AccessTools.Method(typeof(ContextInteractionsClass), "ExecuteInteractionInternal", new[] { typeof(ERaidPlayerButton) });

	[PatchPrefix]
	[HarmonyPriority(Priority.First)]
	public static void Prefix(ContextInteractionsClass __instance, ERaidPlayerButton __0, ref int __state)
	{
		// __state carries the probe generation to the postfix; non-invite interactions carry 0,
		// which queues nothing.
		__state = __0 == ERaidPlayerButton.Matchmaking_Invite
			? NativePartyContextInteractionBridge.BeginNativeInviteDispatchProbe(__instance)
			: 0;
	}

	[PatchPostfix]
	[HarmonyPriority(Priority.Last)]
	public static void Postfix(int __state)
	{
		// Because this runs after the native execution, any SendInvite reached during it has
		// already marked the probe before the 250 ms wait starts.
		NativePartyContextInteractionBridge.QueueNativeInviteDispatchFallback(__state);
	}
}
