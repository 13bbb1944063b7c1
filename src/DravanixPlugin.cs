/*
 * Plug-in entry point. Awake publishes the instance and logger, builds Settings, enables every
 * patch in the assembly, initializes the pre-raid controller, and on non-headless clients opens a
 * notification socket that OnDestroy closes. The static log helpers go through Instance, so it is
 * set first.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Websocket;
using Dravanix.Core.PreRaid;
using SPT.Reflection.Patching;

namespace Dravanix.Core
{
    [BepInPlugin("com.dravanix.core", "Dravanix.Core", "1.0.0")]
    public class DravanixPlugin : BaseUnityPlugin
    {
        private NotificationWebSocket _notificationWebSocket;

        public static DravanixPlugin Instance { get; private set; }

        public static HeadlessRequesterWebSocket HeadlessRequesterWebSocket { get; set; }

        public ManualLogSource DravanixLogger { get; private set; }

        public DravanixConfig Settings { get; private set; }

        private void Awake()
        {
            Instance = this;
            DravanixLogger = Logger;
            Settings = new DravanixConfig(Config);
            EnablePatches();
            PreRaidController.Initialize();
            if (!DravanixBackendUtils.IsHeadless)
            {
                _notificationWebSocket = new NotificationWebSocket();
                _notificationWebSocket.Connect();
            }
        }

        private void OnDestroy()
        {
            _notificationWebSocket?.Close();
        }

        private void EnablePatches()
        {
            int count = 0;
            // Finds non-abstract ModulePatch subclasses by reflection; passing true to
            // CreateInstance also allows non-public parameterless constructors. A patch that fails
            // is logged and skipped, and the final count includes only successes.
            foreach (Type type in typeof(DravanixPlugin).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(ModulePatch).IsAssignableFrom(t)))
            {
                try
                {
                    ((ModulePatch)Activator.CreateInstance(type, true)).Enable();
                    DravanixLogger.LogInfo($"Enabled patch {type.Name}");
                    count++;
                }
                catch (Exception ex)
                {
                    DravanixLogger.LogError($"Failed to enable patch {type.Name}: {ex}");
                }
            }

            DravanixLogger.LogInfo($"Enabled {count} patches");
        }
    }
}
