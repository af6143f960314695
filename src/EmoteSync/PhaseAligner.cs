/*
 * Begin snapshots the current animation state of every other player's animator. Update, called
 * repeatedly with the tick clock, waits for each one to change state, then jumps that animator
 * forward by the time elapsed since the shared start tick, once per player. Watching ends after
 * WatchSeconds of ticks or on Stop, and Begin clears any earlier watch first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EmoteSync
{
    /// <summary>
    /// Lines up every other player's copy of a synced emote on your screen, so their
    /// extra lag doesn't put them slightly behind the beat you wrote down.
    /// </summary>
    internal sealed class PhaseAligner
    {
        /// <summary>
        /// Length of the watch window. At a tick rate of 20, a start at tick 1000 ends at 1080.
        /// </summary>
        private const float WatchSeconds = 4f;
        private int _animState;
        private uint _startTick;
        private double _endTick;   // fractional, from the tick clock's rate
        private bool _active;
        private readonly List<Watch> _watches = new List<Watch>();


        public void Begin(int animState, uint startTick, PurrNet.Modules.TickManager ticks)
        {
            _watches.Clear();
            _active = false;
            // With alignment off or no tick clock, the aligner stays inactive.
            if (!Plugin.Settings.AlignOthers.Value || ticks == null) return;
            var mine = NetworkSingleton<TextChannelManager>.I?.MainAnimationController;
            foreach (var player in UnityEngine.Object.FindObjectsByType<PlayerAnimationController>(FindObjectsSortMode.None))
            {
                // Your own player is skipped; only other players are aligned.
                if (player == mine) continue;
                var animator = Game.GetAnimator(player);
                if (animator == null) continue;
                var watch = new Watch { Player = player, Animator = animator };
                // The snapshot lets Update tell when a player has moved into a new state.
                Read(animator, out watch.Hash, out watch.Time);
                _watches.Add(watch);
            }
            _animState = animState;
            _startTick = startTick;
            _endTick = startTick + WatchSeconds * ticks.tickRate;
            // With nobody to watch, Update returns at once.
            _active = _watches.Count > 0;
        }


        public void Stop()
        {
            _watches.Clear();
            _active = false;
        }


        public void Update(PurrNet.Modules.TickManager ticks)
        {
            if (!_active) return;
            if (ticks == null || ticks.syncedPreciseTick > _endTick) { Stop(); return; }
            // Seconds since the start tick. For example, 30 ticks past start at 0.05 s per tick
            // gives 1.5 s.
            var synced = (ticks.syncedPreciseTick - _startTick) * ticks.tickDeltaDouble;   // since the emote began, by the same clock

            foreach (var w in _watches)
            {
                if (w.Done || w.Player == null || w.Animator == null || !w.Animator.isActiveAndEnabled) continue;
                var state = Read(w.Animator, out var hash, out var t);
                // A drop of more than 0.1 in normalized time means the state restarted, such as
                // 0.95 followed by 0.02.
                var moved = hash != w.Hash || t + 0.1f < w.Time;   // or looped
                w.Hash = hash;
                w.Time = t;
                if (!moved) continue;                               // they haven't reached the emote yet
                // A change into some other state isn't the emote, so the player stays watched.
                if (w.Animator.GetInteger(Game.AnimStateParam) != _animState) continue;

                w.Done = true;   // one judgment per player: the emote is in place
                // Under 0.05 s late isn't worth a jump, and a zero length would divide by zero.
                if (synced < 0.05 || state.length <= 0) continue;
                // For example, 1.3 s late into a 2 s state gives 0.65. On a looping 1 s state, 2.6
                // s late gives 2.6, wrapped to 0.6.
                var target = (float)(synced / state.length);
                if (target >= 1)
                {
                    if (!state.loop) continue;          // already ahead
                    target -= Mathf.Floor(target);
                }
                w.Animator.Play(hash, 0, target);
                if (Plugin.Settings.DebugLog.Value)
                    Plugin.Log.LogInfo($"Aligned {w.Player.name}: {synced:0.000}s late, jumped to {target:0.000} of {state.length:0.00}s.");
            }
        }


        private static AnimatorStateInfo Read(Animator animator, out int hash, out float time)
        {
            // During a transition the next state is read, so the hash is the state being entered.
            var state = animator.IsInTransition(0) ? animator.GetNextAnimatorStateInfo(0) : animator.GetCurrentAnimatorStateInfo(0);
            hash = state.fullPathHash;
            time = state.normalizedTime;
            return state;
        }

        private sealed class Watch
        {
            public PlayerAnimationController Player;
            public Animator Animator;
            public int Hash;
            public float Time;
            public bool Done;
        }
    }
}
