using System;
using HarmonyLib;

namespace EmoteSync
{
    /// <summary>
    /// Tells sync when the player picks a focus themselves, but not when it's
    /// one being joined for them.
    /// </summary>
    [HarmonyPatch(typeof(PlayerFocusController), "SetFocus")]
    internal static class SetFocusPatch
    {
        private static void Postfix(PlayerFocusController __instance)
        {
            try
            {
                // A focus applied while FocusJoin.Joining is true isn't reported, so a joined
                // focus isn't shared back as the player's own pick.
                if (!FocusJoin.Joining) SyncController.Instance?.OnLocalFocusPicked(__instance);
            }
            catch (Exception error)
            {
                // Errors are logged and never rethrown into the game's SetFocus.
                Plugin.Log.LogError(error);
            }
        }
    }
}
