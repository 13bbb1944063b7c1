/*
 * Draws a draggable IMGUI window that shows the current party and pending invites and lets the
 * player disband, leave, accept or decline. It draws only while the main menu script is active and
 * the native party presentation reports that the foundation fallback is required, and only when
 * there is a party or at least one invite. Both OnGUI and the window callback read state from the
 * party manager on every call, so the window shows the manager's latest state. Button actions
 * reach the manager with their extra arguments left null, so their results show up only through
 * the manager's state and LastStatusMessage.
 */
using Dravanix.Core.Networking.Party;
using Dravanix.Core.UI.Patches.MainMenuUI;
using UnityEngine;

namespace Dravanix.Core.UI.Custom
{
    /// <summary>
    /// Simple IMGUI party foundation overlay.
    /// </summary>
    public sealed class PartyFoundationUIScript : MonoBehaviour
    {
        /// <summary>
        /// Starts at position 30,160 with a size of 410x340. It is reassigned from GUI.Window on
        /// each frame, so drags carry over between frames.
        /// </summary>
        private Rect _windowRect = new Rect(30f, 160f, 410f, 340f);
        /// <summary>
        /// Scroll offsets for the member and invite lists, kept between frames.
        /// </summary>
        private Vector2 _memberScroll;
        private Vector2 _inviteScroll;

        private void OnGUI()
        {
            if (MainMenuUIScript.Instance == null ||
                !MainMenuUIScript.Instance.isActiveAndEnabled)
            {
                return;
            }

            if (!NativePartyPresentationBridge.FoundationFallbackRequired)
            {
                return;
            }

            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            Networking.Models.Party.DravanixPartySnapshot party = manager.CurrentParty;
            Networking.Models.Party.DravanixPartyInviteSnapshot[] invites = manager.PendingInvites;

            if (party == null && (invites == null || invites.Length == 0))
            {
                return;
            }

            // The instance id serves as the window id, so IMGUI can match this window from one
            // frame to the next.
            _windowRect = GUI.Window(GetInstanceID(), _windowRect, DrawWindow, "DRAVANIX PARTY - FOUNDATION TEST");
        }

        private void DrawWindow(int windowId)
        {
            // Reads the manager again because the window callback is a separate invocation from
            // OnGUI.
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            Networking.Models.Party.DravanixPartySnapshot party = manager.CurrentParty;
            Networking.Models.Party.DravanixPartyInviteSnapshot[] invites = manager.PendingInvites;

            GUILayout.BeginVertical();

            if (party != null)
            {
                GUILayout.Label("Party: " + party.PartyId);
                // A null member list is shown as 0.
                GUILayout.Label("Members: " + (party.Members?.Count ?? 0) + " (no configured party limit)");

                _memberScroll = GUILayout.BeginScrollView(_memberScroll, GUILayout.Height(150f));

                if (party.Members != null)
                {
                    foreach (Networking.Models.Party.DravanixPartyMemberSnapshot member in party.Members)
                    {
                        string leaderText = member.IsLeader ? " [LEADER]" : string.Empty;
                        string connectedText = member.Connected ? "ONLINE" : "DISCONNECTED";

                        GUILayout.Label(member.Nickname + leaderText + " - " + connectedText);
                    }
                }

                GUILayout.EndScrollView();

                GUILayout.BeginHorizontal();

                // A leader gets only the disband button and other members get only the leave
                // button.
                if (manager.IsLocalLeader)
                {
                    if (GUILayout.Button("DISBAND PARTY"))
                    {
                        manager.DisbandParty(null, null);
                    }
                }
                else
                {
                    if (GUILayout.Button("LEAVE PARTY"))
                    {
                        manager.LeaveParty(null, null);
                    }
                }

                GUILayout.EndHorizontal();
            }

            if (invites != null && invites.Length > 0)
            {
                GUILayout.Space(8f);
                GUILayout.Label("Pending invites:");

                _inviteScroll = GUILayout.BeginScrollView(_inviteScroll, GUILayout.Height(90f));

                foreach (Networking.Models.Party.DravanixPartyInviteSnapshot invite in invites)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label(invite.InviterNickname ?? "Unknown");

                    if (GUILayout.Button("ACCEPT", GUILayout.Width(80f)))
                    {
                        manager.AcceptInvite(invite.PartyId, null, null);
                    }

                    if (GUILayout.Button("DECLINE", GUILayout.Width(80f)))
                    {
                        manager.DeclineInvite(invite.PartyId, null, null);
                    }

                    GUILayout.EndHorizontal();
                }

                GUILayout.EndScrollView();
            }

            if (!string.IsNullOrWhiteSpace(manager.LastStatusMessage))
            {
                GUILayout.Space(4f);
                GUILayout.Label(manager.LastStatusMessage);
            }

            GUILayout.EndVertical();

            // Only the top 24-pixel strip works as the drag handle, and its large width covers any
            // window width.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }
    }
}
