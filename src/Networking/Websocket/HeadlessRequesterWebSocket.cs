using Diz.Utils;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.UI.Patches.MatchmakerAcceptScreen;
using Newtonsoft.Json.Linq;

namespace Dravanix.Core.Networking.Websocket
{
    /// <summary>
    /// Opened by the player who asked for a headless match; told when that match is ready.
    /// </summary>
    public sealed class HeadlessRequesterWebSocket : DravanixWebSocketClient
    {
        public HeadlessRequesterWebSocket() : base("/dravanix/ws/requester")
        {
        }

        protected override void OnMessage(string type, JToken data)
        {
            string matchId = (string)data?["matchId"];
            if (type != "headlessMatchReady")
            {
                return;
            }

            // The party launch and its ready screen live on the main thread.
            AsyncWorker.RunInMainTread(() =>
            {
                if (!PartyReadyUpBridge.TryHandleHeadlessRequesterJoinReady(matchId))
                {
                    DravanixGlobals.LogInfo($"[Dravanix Websocket] headless match {matchId} is ready but no party launch claimed it.");
                }
            });
        }
    }
}
