/*
 * Shared UI definitions: an enum telling whether the player is in the menu or the stash.
 */
namespace Dravanix.Core.UI
{
    public static class DravanixUIGlobals
    {
        public enum EDravanixPlayerPresence
        {
            IN_MENU,
            IN_STASH
        }
    }
}
