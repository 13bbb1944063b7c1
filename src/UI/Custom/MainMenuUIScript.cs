/*
 * MonoBehaviour singleton: Awake registers the instance, and OnDestroy clears it only while it is
 * still the registered one. UpdatePresence posts the presence on the thread pool and passes the
 * server's list of online players to DravanixOnlinePresenceCache; a failure is only logged.
 */
using System;
using System.Threading.Tasks;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Http;
using Dravanix.Core.Networking.Party;
using UnityEngine;
using static Dravanix.Core.UI.DravanixUIGlobals;

namespace Dravanix.Core.UI.Custom
{
    public class MainMenuUIScript : MonoBehaviour
    {
        public static MainMenuUIScript Instance { get; private set; }

        /// <summary>
        /// False before any Awake has run and after the registered instance is destroyed.
        /// </summary>
        public static bool Exist => Instance != null;

        /// <summary>Reports the presence to the server on a worker and refreshes the online-presence cache.</summary>
        public void UpdatePresence(EDravanixPlayerPresence presence)
        {
            Task.Run(() =>
            {
                try
                {
                    // The enum's name string is posted, and the reply (every online player) goes
                    // straight into the cache.
                    DravanixOnlinePresenceCache.Update(DravanixRequestHandler.UpdatePresence(presence.ToString()));
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"Presence update to {presence} failed: {ex.Message}", nameof(UpdatePresence));
                }
            });
        }

        private void Awake()
        {
            // A later instance's Awake replaces the earlier one.
            Instance = this;
        }

        private void OnDestroy()
        {
            // Without this check, destroying an older instance would clear a newer one that is
            // already registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
