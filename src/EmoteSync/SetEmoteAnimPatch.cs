using System;
using HarmonyLib;

namespace EmoteSync
{
    /// <summary>
    /// Lets sync take over an emote the player picks, so it starts at the shared
    /// moment instead of right away.
    /// </summary>
    [HarmonyPatch(typeof(EmoteController), "SetEmoteAnim")]
    internal static class SetEmoteAnimPatch
    {
        private static bool Prefix(int emoteIndex)
        {
            try
            {
                var sync = SyncController.Instance;
                // Returning false skips the game's method, so the emote doesn't start now. With no
                // controller, or no takeover, the game runs as usual.
                return sync == null || !sync.TryTakeOver(emoteIndex);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(error);
                // If sync fails, the emote still plays the normal way.
                return true;
            }
        }
    }
}
