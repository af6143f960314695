using System.Collections.Generic;
using BepInEx.Bootstrap;
using UnityEngine.EventSystems;

namespace EmoteSync
{
    // Helps the local player join the host's running focus: clears what can be cleared out of the way
    // and names what the player still has to do first.
    internal static class FocusJoin
    {
        public static bool Joining { get; private set; }

        private const string FocusAnywhereGuid = "cylatec.ontogether.focusanywhere";
        /// <summary>
        /// Null until the first AnyGround lookup.
        /// </summary>
        private static bool? _anyGround;


        /// Drops the text field focus, closes a closable window and stops a stoppable animation, so a join
        /// can go ahead.
        public static void ClearWay()
        {
            TextChannelManager main = NetworkSingleton<TextChannelManager>.I;
            TaskManager tasks = MonoSingleton<TaskManager>.I;
            InputManager input = MonoSingleton<InputManager>.I;
            // Does nothing until all three singletons exist.
            if (main == null || tasks == null || input == null) return;

            // Give up a text field being typed into.
            if (tasks.IsWriting && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);

            // Close a window that can be closed.
            if (IsClosableWindow(tasks.LockState) && tasks.CloseUIAction != null) input.CloseOnWriting();

            // Stop an emote or another stoppable animation so there's room to sit.
            PlayerMovementController movement = main.MainMovementController;
            if (movement != null && movement.IsAnimation && CanStopAnimation(movement))
            {
                // An emote is stopped through the animation controller; anything else only needs its
                // get-up coroutine stopped.
                if (movement.PlayerAnimationState == AnimationState.Emote) main.MainAnimationController.StopEmote();
                else if (movement.GetUpRoutine != null) movement.StopCoroutine(movement.GetUpRoutine);

                // The flags are reset here as well, since stopping the get-up coroutine leaves
                // them as they were.
                movement.IsAnimation = false;
                movement.PlayerAnimationState = AnimationState.Idle;
            }
        }

        /// Joins the focus of this type and animation for the local player, switching to it when they
        /// focus already. False while something is in the way: waitingFor names it, and canClear says
        /// whether ClearWay clears it all. False with waitingFor null when no such focus is allowed here.
        public static bool Join(FocusType focusType, int animState, out string waitingFor, out bool canClear)
        {
            waitingFor = null;
            canClear = false;
            TextChannelManager main = NetworkSingleton<TextChannelManager>.I;
            TaskManager tasks = MonoSingleton<TaskManager>.I;
            PlayerMovementController movement = main != null ? main.MainMovementController : null;
            PlayerFocusController focus = movement != null ? movement.GetComponent<PlayerFocusController>() : null;
            if (tasks == null || focus == null) return false;

            bool switching = focus.IsFocus;
            waitingFor = WaitingFor(tasks, focus, movement, switching, out canClear);
            if (waitingFor != null) return false;

            // The same type first, then any focus with the same animation, in the list for where the
            // player is.
            GameSettings settings = ScriptableSingleton<GameSettings>.I;
            List<FocusType> types = Game.SimpledFocusTypes(focus);
            List<int> anims = (movement.IsInWater ? Game.WaterFocusAnims : Game.LandFocusAnims).Invoke(settings) ?? new List<int>();
            int index = Find(types, anims, animState, focusType, movement, settings, true);
            if (index < 0) index = Find(types, anims, animState, focusType, movement, settings, false);
            if (index < 0) return false;

            // A free focus, not a seat spot's.
            Game.FocusMainIndex(focus) = index;
            Game.IsFocusChange(focus) = switching;
            Game.ActiveFocusArea(focus) = null;
            Game.SetCurrentFocusArea(focus, null);
            Joining = true;
            try { Game.SetFocus(focus); }
            finally { Joining = false; }
            return true;
        }

        // Names the first thing keeping the player from joining, or null if nothing does; canClear says
        // whether everything found can be cleared by ClearWay.
        private static string WaitingFor(TaskManager tasks, PlayerFocusController focus, PlayerMovementController movement,
            bool switching, out bool canClear)
        {
            string first = null;
            bool stuck = false;
            // The first reason found is the one named, but any reason that can't be cleared makes
            // canClear false.
            void Add(string why, bool clearable) { first = first ?? why; stuck |= !clearable; }

            if (tasks.IsWriting) Add("you finish typing", true);
            if (focus.IsSelectorOpened) Add("you close the focus menu", true);

            // The drawing lock covers both drawing and the instrument, and neither can be cleared.
            if (tasks.LockState == LockState.Drawing)
            {
                DrawingManager drawing = MonoSingleton<DrawingManager>.I;
                Add(drawing != null && drawing.IsActive ? "you stop drawing" : "you leave the instrument", false);
            }
            else if (tasks.LockState != LockState.None)
            {
                // Clearable only if it is a window ClearWay can close.
                Add("you close the window you have open", IsClosableWindow(tasks.LockState) && tasks.CloseUIAction != null);
            }

            // When switching, only the checks above apply.
            if (!switching)
            {
                // BasketBallManager and FishingManager are used without a null check, so both must
                // exist here.
                if (NetworkSingleton<BasketBallManager>.I.IsInBasketBallCourtColorful) Add("you leave the basketball court", false);
                if (MonoSingleton<FishingManager>.I.FishingState != FishingState.Idle) Add("you stop fishing", false);
                if (movement.IsAnimation)
                {
                    switch (movement.PlayerAnimationState)
                    {
                        case AnimationState.Emote: Add("your emote finishes", true); break;
                        case AnimationState.UseItem: Add("you finish using the item", false); break;
                        // Other animations are clearable only where CanStopAnimation allows it.
                        default: Add("you're back on your feet", CanStopAnimation(movement)); break;
                    }
                }
                if (movement.IsStair) Add("you're off the stairs", false);
                if (movement.MovementState == MovementState.InMachine) Add("you're out of the bubble", false);
                else if (movement.MovementState != MovementState.HeadOut && movement.MovementState != MovementState.TubeOut || movement.GroundState != GroundState.Grounded) Add("you land", false);
                // Only one ground reason is given, the first that applies.
                if (!AnyGround())      // with Focus Anywhere's AnyGround on, any ground will do
                {
                    MainSceneManager main = MonoSingleton<MainSceneManager>.I;
                    // A nearby seat spot stands in the way unless the player is in the lake.
                    if (focus.FocusAreaControllers.Count > 0 && !movement.IsLake) Add("you step away from the seat spot", false);
                    else if (main != null && (main.MusicHillTransform.position - focus.transform.position).sqrMagnitude < 12.53f)
                        Add("you move away from the music hill", false);
                    else if (!Game.IsFocusable(focus)) Add("you stand somewhere you can focus", false);
                }
            }

            // False when nothing is in the way.
            canClear = first != null && !stuck;
            return first;
        }

        // The windows ClearWay can close.
        private static bool IsClosableWindow(LockState state)
            => state == LockState.Shop || state == LockState.TileCollection
            || state == LockState.Mail;

        private static bool CanStopAnimation(PlayerMovementController movement)
        {
            switch (movement.PlayerAnimationState)
            {
                case AnimationState.Emote:
                case AnimationState.Cough:
                    return true;
                case AnimationState.Greeting:   // only once it has run for a moment
                    return movement.AnimationTimer >= 0.5f;
                default:
                    return false;
            }
        }

        // Whether Focus Anywhere is installed with its AnyGround setting on; looked up once.
        private static bool AnyGround()
        {
            if (!_anyGround.HasValue)
            {
                // Set to false first so a failed lookup isn't repeated.
                _anyGround = false;
                BepInEx.PluginInfo fa;
                if (Chainloader.PluginInfos.TryGetValue(FocusAnywhereGuid, out fa) && fa.Instance != null)
                    _anyGround = !fa.Instance.Config.TryGetEntry("Focus", "AnyGround", out BepInEx.Configuration.ConfigEntry<bool> e) || e.Value;
                Plugin.Log.LogInfo(_anyGround.Value
                    ? "Focus Anywhere is installed, so you can join focus on any ground."
                    : "Joining focus follows the game's ground rules (Focus Anywhere isn't installed or its AnyGround is off).");
            }
            return _anyGround.Value;
        }

        /// <summary>
        /// Index of the first focus with this animation state (and type, if sameType) that is
        /// allowed here, or -1. Walks only as far as the shorter list.
        /// </summary>
        private static int Find(List<FocusType> types, List<int> anims, int animState, FocusType focusType,
            PlayerMovementController movement, GameSettings settings, bool sameType)
        {
            for (int i = 0; i < types.Count && i < anims.Count; i++)
            {
                if (anims[i] == animState && (!sameType || types[i] == focusType) && IsAllowed(i, movement, settings)) return i;
            }
            return -1;
        }

        // A summer focus is only allowed in water when you own the summer DLC.
        private static bool IsAllowed(int i, PlayerMovementController movement, GameSettings settings)
            => !movement.IsInWater || !settings.FocusIsSummerDLC[i] || MonoSingleton<DataManager>.I.IsHaveSummerDLC;
    }
}
