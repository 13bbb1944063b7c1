/*
 * Joins a dedicated match on the thread pool and reduces every outcome to a bool; errors are
 * logged rather than thrown.
 */
using System;
using System.Threading.Tasks;
using Dravanix.Core.Main.Utils;
using Dravanix.Core.Networking.Http;

namespace Dravanix.Core.UI.Custom
{
    internal static class MatchMakerUIScript
    {
        /// <summary>Joins the dedicated match on a worker; true when the server accepted the join.</summary>
        public static Task<bool> JoinMatch(string profileId, string matchId)
        {
            return Task.Run(() =>
            {
                try
                {
                    // A null response or Success false both give false.
                    return DravanixRequestHandler.JoinMatch(profileId, matchId)?.Success == true;
                }
                catch (Exception ex)
                {
                    DravanixGlobals.LogWarning($"Joining match {matchId} failed: {ex.Message}", nameof(JoinMatch));
                    // Request and parse errors also give false, so the returned task never faults
                    // from them.
                    return false;
                }
            });
        }
    }
}
