/*
 * Gives the rest of the mod plain static calls into game internals. Harmony accessors and
 * delegates for private fields and methods are built once, in static initializers, and then
 * invoked directly. Player names are read from the player panel and cached per SteamID. When the
 * panel can't supply a name, the cache is used, then the Steam persona name. Emote, focus and tick
 * lookups read the game's singletons on every call, so they follow whatever session is current.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PurrNet;
using PurrNet.Modules;
using Steamworks;
using UnityEngine;

namespace EmoteSync
{
    /// <summary>
    /// Game details EmoteSync needs. They live in three places: a GameSettings
    /// asset holding which animation each emote uses, a focus controller's
    /// private fields and methods, and PlayerAnimationController's private
    /// animators.
    /// </summary>
    internal static class Game
    {
        /// <summary>
        /// Hashed once so GetInteger compares by int instead of rehashing the name each time.
        /// PhaseAligner uses it to check that a player's animator is on the synced emote's state.
        /// </summary>
        public static readonly int AnimStateParam = Animator.StringToHash("AnimState");
        /// <summary>
        /// Ref accessor to the private animator field, read through GetAnimator.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerAnimationController, Animator> AnimatorField =
            AccessTools.FieldRefAccess<PlayerAnimationController, Animator>("_animator");
        /// <summary>
        /// Each SteamID's name as last seen on the player panel, for when the panel
        /// no longer lists them.
        /// </summary>
        private static readonly Dictionary<ulong, string> LastSeenNames = new Dictionary<ulong, string>();

        /// <summary>
        /// Who a SteamID is, as the game shows them.
        /// </summary>
        public static string PlayerName(CSteamID id)
        {
            // Any exception from the panel lookup is swallowed, so a name can still come from the
            // fallbacks below.
            try
            {
                var panel = NetworkSingleton<PlayerPanelController>.I;
                // Both lists are needed because they are read in parallel: the SteamID's position
                // in one picks the controller in the other.
                if (panel != null && panel.PlayerSteamIDs != null && panel.PlayerControllers != null)
                {
                    // SteamIDs are stored as strings, so the id is matched by its ToString form. A
                    // result of -1 means it isn't listed.
                    var index = panel.PlayerSteamIDs.IndexOf(id.ToString());
                    // The bounds check covers -1 and a controller list shorter than the ID list.
                    // Either case gives null and falls through.
                    var name = index >= 0 && index < panel.PlayerControllers.Count
                        ? PeldaDex.Shared.PlayerNames.Of(panel.PlayerControllers[index]) : null;
                    if (name != null)
                    {
                        // The cache is refreshed on every successful lookup, so the fallback holds
                        // the newest name.
                        LastSeenNames[id.m_SteamID] = name;
                        return name;
                    }
                }
            }
            catch (System.Exception) { }
            // Fallback order is the last name the panel showed, then the Steam persona name passed
            // through PlayerNames.Plain. A player seen once and then dropped from the panel keeps
            // their last panel name here.
            return LastSeenNames.TryGetValue(id.m_SteamID, out var lastSeen)
                ? lastSeen : PeldaDex.Shared.PlayerNames.Plain(LobbyChannel.NameOf(id));
        }

        private static readonly AccessTools.FieldRef<PlayerAnimationController, NetworkAnimator> NetAnimatorField =
            AccessTools.FieldRefAccess<PlayerAnimationController, NetworkAnimator>("_networkAnimator");
        private static readonly AccessTools.FieldRef<PlayerAnimationController, EmoteController> EmoteControllerField =
            AccessTools.FieldRefAccess<PlayerAnimationController, EmoteController>("_emoteController");
        /// <summary>
        /// Bound to the private SetEmoteAnim. SetEmoteAnimPatch prefixes that method, so calls
        /// through this delegate pass through the patch too.
        /// </summary>
        private static readonly System.Action<EmoteController, int> SetEmoteAnimMethod =
            AccessTools.MethodDelegate<System.Action<EmoteController, int>>(
                AccessTools.Method(typeof(EmoteController), "SetEmoteAnim"));

        /// <summary>
        /// These four focus-controller refs are public so other parts of the mod can read and
        /// assign the controller's private focus state by reference.
        /// </summary>
        public static readonly AccessTools.FieldRef<PlayerFocusController, bool> IsFocusChange =
            AccessTools.FieldRefAccess<PlayerFocusController, bool>("_isFocusChange");
        public static readonly AccessTools.FieldRef<PlayerFocusController, List<FocusType>> SimpledFocusTypes =
            AccessTools.FieldRefAccess<PlayerFocusController, List<FocusType>>("_simpledFocusTypes");
        public static readonly AccessTools.FieldRef<PlayerFocusController, int> FocusMainIndex =
            AccessTools.FieldRefAccess<PlayerFocusController, int>("_currentFocusMainIndex");
        public static readonly AccessTools.FieldRef<PlayerFocusController, FocusAreaController> ActiveFocusArea =
            AccessTools.FieldRefAccess<PlayerFocusController, FocusAreaController>("_activeFocusAreaController");
        /// <summary>
        /// Bound to the setter of CurrentFocusAreaController through AccessTools, so its access
        /// level doesn't matter.
        /// </summary>
        private static readonly System.Action<PlayerFocusController, FocusAreaController> SetCurrentFocusAreaMethod =
            AccessTools.MethodDelegate<System.Action<PlayerFocusController, FocusAreaController>>(
                AccessTools.PropertySetter(typeof(PlayerFocusController), nameof(PlayerFocusController.CurrentFocusAreaController)));
        private static readonly System.Func<PlayerFocusController, bool> IsFocusableMethod =
            AccessTools.MethodDelegate<System.Func<PlayerFocusController, bool>>(
                AccessTools.Method(typeof(PlayerFocusController), "IsFocusable"));
        /// <summary>
        /// Land and water focus animation lists from GameSettings, which FreeFocusAnimStates joins.
        /// </summary>
        public static readonly AccessTools.FieldRef<GameSettings, List<int>> LandFocusAnims =
            AccessTools.FieldRefAccess<GameSettings, List<int>>("_animationStates");
        public static readonly AccessTools.FieldRef<GameSettings, List<int>> WaterFocusAnims =
            AccessTools.FieldRefAccess<GameSettings, List<int>>("_animationStatesWater");

        /// <summary>
        /// SetFocusPatch postfixes SetFocus, so a call through this delegate also reports the focus
        /// unless FocusJoin.Joining is set.
        /// </summary>
        private static readonly System.Action<PlayerFocusController> SetFocusMethod =
            AccessTools.MethodDelegate<System.Action<PlayerFocusController>>(
                AccessTools.Method(typeof(PlayerFocusController), "SetFocus"));

        /// <summary>
        /// Starts the focus at FocusMainIndex, as the game does when the player picks one.
        /// </summary>
        public static void SetFocus(PlayerFocusController focus) => SetFocusMethod.Invoke(focus);
        public static void SetCurrentFocusArea(PlayerFocusController focus, FocusAreaController area) => SetCurrentFocusAreaMethod.Invoke(focus, area);
        public static bool IsFocusable(PlayerFocusController focus) => IsFocusableMethod.Invoke(focus);

        /// <summary>
        /// Every focus animation state, on land and in water.
        /// </summary>
        public static IEnumerable<int> FreeFocusAnimStates()
        {
            var settings = ScriptableSingleton<GameSettings>.I;
            // A missing list counts as empty. Concat is deferred, so the lists' contents are read
            // when the result is enumerated, land states first. For example, land [a, b] with
            // water null yields a, b.
            return (LandFocusAnims.Invoke(settings) ?? new List<int>())
                .Concat(WaterFocusAnims.Invoke(settings) ?? new List<int>());
        }


        /// <summary>
        /// These return whatever the private field holds at call time. PhaseAligner skips a player
        /// whose animator comes back null.
        /// </summary>
        public static Animator GetAnimator(PlayerAnimationController player) => AnimatorField.Invoke(player);
        public static NetworkAnimator GetNetAnimator(PlayerAnimationController player) => NetAnimatorField.Invoke(player);
        public static EmoteController GetEmoteController(PlayerAnimationController player) => EmoteControllerField.Invoke(player);

        /// <summary>
        /// Starts the emote itself, exactly as the game does when someone picks one.
        /// </summary>
        public static void SetEmoteAnim(EmoteController controller, int emoteIndex) => SetEmoteAnimMethod.Invoke(controller, emoteIndex);

        /// <summary>
        /// The name the game shows for a focus, from the correct list.
        /// </summary>
        public static string FocusName(FocusType type)
        {
            // Any failure in the lookup falls back to the enum name.
            try
            {
                // FocusTypesForNames and FocusNamesStrings are parallel lists: a type's position
                // in the first picks its display name in the second.
                var index = ScriptableSingleton<GameSettings>.I.FocusTypesForNames.IndexOf(type);
                var names = MonoSingleton<SettingsController>.I.FocusNamesStrings;
                // An index of -1, an index past the end of the names, or an empty name all fall
                // through to the fallback.
                if (index >= 0 && index < names.Count && !string.IsNullOrEmpty(names[index])) return names[index];
            }
            catch (System.Exception) { }
            return type.ToString();
        }

        /// <summary>
        /// Both read EmoteAnimStates live. EmoteAnimState needs emoteIndex from 0 to EmoteCount -
        /// 1, since the list indexer throws otherwise.
        /// </summary>
        public static int EmoteCount => ScriptableSingleton<GameSettings>.I.EmoteAnimStates.Count;
        public static int EmoteAnimState(int emoteIndex) => ScriptableSingleton<GameSettings>.I.EmoteAnimStates[emoteIndex];

        /// <summary>
        /// The network tick clock. Null while not in a session.
        /// </summary>
        public static TickManager Ticks
        {
            get
            {
                var network = NetworkManager.main;
                // Null when there is no NetworkManager or it is neither client nor server, so
                // callers must check before reading ticks.
                return network != null && (network.isClient || network.isServer) ? network.tickModule : null;
            }
        }
    }
}
