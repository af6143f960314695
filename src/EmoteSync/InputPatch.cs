using System;
using HarmonyLib;

namespace EmoteSync
{
    /// <summary>
    /// Swallows a click that lands on our prompt, so clicking it can't stop
    /// the emote when the game reads its input a moment later (sequence emotes
    /// skipping to their final part, focuses or emotes toggling off, and so on).
    /// </summary>
    [HarmonyPatch(typeof(InputManager), "Update")]
    internal static class InputPatch
    {
        /// <summary>
        /// Built once, so the property setter can be called each frame without reflection.
        /// </summary>
        private static readonly Action<InputManager, bool> SetMouse0Down = (Action<InputManager, bool>)
            Delegate.CreateDelegate(typeof(Action<InputManager, bool>),
                AccessTools.PropertySetter(typeof(InputManager), nameof(InputManager.IsMouseButton0Down)));

        /// <summary>
        /// Runs after the game's Update has set the flag. Clearing it here hides the click from
        /// anything that reads IsMouseButton0Down later in the frame.
        /// </summary>
        private static void Postfix(InputManager __instance)
        {
            if (SyncController.IsMouseOverPrompt) SetMouse0Down(__instance, false);
        }
    }
}
