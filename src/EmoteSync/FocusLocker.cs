using System; using System.Collections.Generic; using PurrNet.Modules; using UnityEngine;
namespace EmoteSync {
    // Keeps players' looping focus animations in step with the host's tick clock: each animator's loop is
    // moved to the synced tick time modulo the clip length, a few times per run at most, and never while
    // the animator is in a transition.
    internal sealed class FocusLocker
    {
        /// <summary>
        /// Hash is the current state's path hash, or 0 after a transition or a non-focus frame, so
        /// the next settled state starts a new run.
        /// </summary>
        private sealed class Entry { public PlayerFocusController Focus; public PlayerAnimationController Player; public Animator Animator; public int Hash; public int Fixes; public float SettledAt; }
        private readonly Dictionary<PlayerFocusController, Entry> _entries = new Dictionary<PlayerFocusController, Entry>();
        private readonly HashSet<int> _focusAnims = new HashSet<int>();   // animation states that are some focus
        private readonly List<PlayerFocusController> _gone = new List<PlayerFocusController>();
        private float _nextScan;

        /// <summary>
        /// A zero scan time makes the next Update rescan at once.
        /// </summary>
        public void Reset() { _entries.Clear(); _nextScan = 0f; }

        public void Update(TickManager ticks)
        {
            if (ticks == null) return;
            // Rescans at most every 2 seconds.
            if (Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 2f; Scan(); }
            // Null when there is no local controller; then every entry follows the other-player
            // rule.
            PlayerAnimationController main = NetworkSingleton<TextChannelManager>.I?.MainAnimationController;
            // Host clock in seconds. Example: tick 1200.5 at 0.05 s per tick is 60.025 s.
            double seconds = ticks.syncedPreciseTick * ticks.tickDeltaDouble;
            foreach (Entry entry in _entries.Values)
            {
                if (entry.Focus == null || entry.Player == null || entry.Animator == null || !entry.Animator.isActiveAndEnabled) continue;
                // The local player counts only by IsFocus; others also count when their animator
                // state is a known focus state.
                bool focusing = entry.Player == main ? entry.Focus.IsFocus : entry.Focus.IsFocus || _focusAnims.Contains(entry.Animator.GetInteger(Game.AnimStateParam));
                if (!focusing || entry.Animator.IsInTransition(0)) { entry.Hash = 0; continue; }
                AnimatorStateInfo state = entry.Animator.GetCurrentAnimatorStateInfo(0);
                if (state.fullPathHash != entry.Hash) { entry.Hash = state.fullPathHash; entry.Fixes = 0; entry.SettledAt = Time.unscaledTime + SettleSeconds; }   // a new run
                if (Time.unscaledTime < entry.SettledAt) continue;       // the run has only just started
                if (!state.loop || state.length < SettleSeconds || entry.Fixes >= MaxFixes) continue;   // not a loop, or this run's fixes are spent
                // Example: 60.025 s into a 4 s loop gives a goal of 0.00625, 0.025 s in.
                double goal = Fraction(seconds / state.length);
                double drift = goal - Fraction(state.normalizedTime);
                // Wrapped into [-0.5, 0.5] so the shorter way round is taken. Example: goal 0.05
                // against 0.95 gives 0.1, not -0.9.
                if (drift > 0.5) drift -= 1; else if (drift < -0.5) drift += 1;
                if (Math.Abs(drift) * state.length < Tolerance) continue;    // close enough to the host - leave it alone
                entry.Fixes++;
                // Straight onto the goal frame.
                entry.Animator.Play(state.fullPathHash, 0, (float)goal);
                MoveProps(entry, state.length, (float)goal);
                if (Plugin.Settings.DebugLog.Value) Plugin.Log.LogInfo(
                    $"Focus loop of {entry.Player.name} moved {drift * state.length:+0.000;-0.000}s to stay in step ({state.length:0.00}s loop).");
            }
        }

        private const double Tolerance = 0.08;   // seconds; drift below this is left alone
        private const int MaxFixes = 3;          // per run, until the animator's state changes
        private const float SettleSeconds = 0.2f;   // after a run starts it is left alone this long; shorter loops are never moved

        // Child animators looping at about the same length (props) are moved to the same point.
        private static void MoveProps(Entry entry, float length, float target)
        {
            foreach (Animator prop in entry.Player.GetComponentsInChildren<Animator>())
            {
                if (prop == entry.Animator || !prop.isActiveAndEnabled || prop.runtimeAnimatorController == null || prop.layerCount == 0 || prop.IsInTransition(0)) continue;
                AnimatorStateInfo p = prop.GetCurrentAnimatorStateInfo(0);
                // Within 5% of the loop length. Example: for a 4 s loop, props longer than 3.8 s
                // and shorter than 4.2 s are moved.
                if (p.loop && Mathf.Abs(p.length - length) < length * 0.05f) prop.Play(p.fullPathHash, 0, target);
            }
        }

        // Keeps the normalized time in [0, 1) even for a negative phase.
        private static double Fraction(double value) => value - Math.Floor(value);


        // Rebuilds the set of focus animation states and picks up new players, dropping destroyed ones.
        private void Scan()
        {
            // Rebuilt from scratch, so states from areas that no longer exist drop out.
            _focusAnims.Clear();
            foreach (int state in Game.FreeFocusAnimStates()) _focusAnims.Add(state);
            foreach (FocusAreaController area in UnityEngine.Object.FindObjectsByType<FocusAreaController>(FindObjectsSortMode.None))
                if (area.FocusAreaSettings != null && area.FocusAreaSettings.AnimationStates != null) _focusAnims.UnionWith(area.FocusAreaSettings.AnimationStates);
            _gone.Clear();
            // Destroyed keys compare equal to null; they are removed after the loop, as the
            // dictionary can't change while it is enumerated.
            foreach (PlayerFocusController focus in _entries.Keys) if (focus == null) _gone.Add(focus);
            foreach (PlayerFocusController focus in _gone) _entries.Remove(focus);
            foreach (PlayerFocusController focus in UnityEngine.Object.FindObjectsByType<PlayerFocusController>(FindObjectsSortMode.None))
            {
                if (_entries.ContainsKey(focus)) continue;
                // Looks on the object first, then its parents, then its children.
                var player = focus.GetComponent<PlayerAnimationController>() ?? focus.GetComponentInParent<PlayerAnimationController>() ?? focus.GetComponentInChildren<PlayerAnimationController>();
                var animator = player != null ? Game.GetAnimator(player) : null;
                // A player without an animator gets no entry, so the next scan tries again.
                if (animator != null) _entries[focus] = new Entry { Focus = focus, Player = player, Animator = animator };
            }
        }
    }
}
