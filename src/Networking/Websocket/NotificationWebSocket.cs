/*
 * Dispatches the session's notification feed by envelope type. Party notifications go straight to
 * DravanixPartyManager on the socket's worker thread. A raid-launch-ready notification is
 * deserialized here and then handled on the main thread. Presence lists go to
 * DravanixOnlinePresenceCache, and unknown types are ignored.
 */
using Diz.Utils;
using Dravanix.Core.Networking.Models.Presence;
using Dravanix.Core.Networking.Party;
using Dravanix.Core.Networking.Websocket.Notifications;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using Newtonsoft.Json.Linq;

namespace Dravanix.Core.Networking.Websocket
{
    /// <summary>
    /// The session's notification feed: party notifications and the online-players list.
    /// </summary>
    public sealed class NotificationWebSocket : DravanixWebSocketClient
    {
        /// <summary>
        /// Uses the base class's connect and reconnect loop on the /dravanix/ws path.
        /// </summary>
        public NotificationWebSocket() : base("/dravanix/ws")
        {
        }

        protected override void OnMessage(string type, JToken data)
        {
            // EnsureCreated runs for every message, presence included, so a manager exists before
            // any handler is called.
            DravanixPartyManager manager = DravanixPartyManager.EnsureCreated();
            // A type that matches no case falls through and the message is dropped.
            switch (type)
            {
                case "partyInviteReceived":
                    // Each data payload is converted to its notification type on this worker
                    // thread before the manager sees it.
                    manager.HandleInviteReceived(data.ToObject<PartyInviteReceivedNotification>());
                    break;
                case "partyInviteDeclined":
                    manager.HandleInviteDeclined(data.ToObject<PartyInviteDeclinedNotification>());
                    break;
                case "partyStateChanged":
                    manager.HandleStateChanged(data.ToObject<PartyStateChangedNotification>());
                    break;
                case "partyRaidPreparationStarted":
                    manager.HandleRaidPreparationStarted(data.ToObject<PartyRaidPreparationStartedNotification>());
                    break;
                case "partyDisbanded":
                    manager.HandleDisbanded(data.ToObject<PartyDisbandedNotification>());
                    break;
                case "partyRaidLaunchReady":
                    // The join continues from the ready screen, on the main thread.
                    PartyRaidLaunchReadyNotification launchReady = data.ToObject<PartyRaidLaunchReadyNotification>();
                    AsyncWorker.RunInMainTread(() => PartyReadyUpBridge.HandlePartyRaidLaunchReady(launchReady));
                    break;
                case "presence":
                    // Replaces the presence data with the same kind of list that
                    // MainMenuUIScript.UpdatePresence receives from the HTTP call.
                    DravanixOnlinePresenceCache.Update(data.ToObject<DravanixPlayerPresence[]>());
                    break;
            }
        }
    }
}
