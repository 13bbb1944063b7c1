/*
 * Keeps the latest snapshot of online players, indexed by account id and by nickname, and answers
 * presence queries against it. Update builds both sets outside the lock and swaps them in together
 * under Sync, so a reader sees either the old pair or the new pair, never a partly filled set.
 * IsOnline matches by account id when it can and falls back to nickname otherwise.
 */
using Dravanix.Core.Networking.Models.Presence;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravanix.Core.Networking.Party;

internal static class DravanixOnlinePresenceCache
{
    private static readonly object Sync = new();
    private static HashSet<string> _onlineAccountIds = new(StringComparer.Ordinal);
    private static HashSet<string> _onlineNicknames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays false until the first Update, even when that update carries no presences, so callers
    /// can tell "nobody online" from "no data yet".
    /// </summary>
    private static bool _hasSnapshot;

    public static bool HasSnapshot
    {
        get
        {
            lock (Sync)
            {
                return _hasSnapshot;
            }
        }
    }

    public static int Count
    {
        get
        {
            lock (Sync)
            {
                // Counts distinct nicknames ignoring case, not account ids.
                return _onlineNicknames.Count;
            }
        }
    }

    public static void Update(DravanixPlayerPresence[] presences)
    {
        HashSet<string> accountIds = new(StringComparer.Ordinal);
        HashSet<string> nicknames = new(StringComparer.OrdinalIgnoreCase);
        if (presences != null)
        {
            foreach (DravanixPlayerPresence presence in presences)
            {
                // Blank ids and the placeholder "0" are dropped; ids are stored trimmed and
                // compared ordinally.
                if (!string.IsNullOrWhiteSpace(presence.AccountId) &&
                    presence.AccountId != "0")
                    accountIds.Add(presence.AccountId.Trim());
                if (!string.IsNullOrWhiteSpace(presence.Nickname))
                    nicknames.Add(presence.Nickname.Trim());
            }
        }

        lock (Sync)
        {
            _onlineAccountIds = accountIds;
            _onlineNicknames = nicknames;
            _hasSnapshot = true;
        }
    }

    public static bool IsOnline(string accountId, string nickname)
    {
        lock (Sync)
        {
            // Nickname is used only when the id is blank or "0", or when the snapshot holds no ids
            // at all; a usable id that is absent from a non-empty id set returns false without
            // checking the nickname.
            if (!string.IsNullOrWhiteSpace(accountId) && accountId != "0" &&
                _onlineAccountIds.Count > 0)
                return _onlineAccountIds.Contains(accountId.Trim());
            return !string.IsNullOrWhiteSpace(nickname) &&
                _onlineNicknames.Contains(nickname.Trim());
        }
    }
}
