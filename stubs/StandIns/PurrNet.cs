// Stand-in for PurrNet (the game's networking): the network manager and its tick clock, whose ticks follow
// the engine's clock. Only the members the project and the stand-in game call.
using UnityEngine;

namespace PurrNet
{
    public sealed class NetworkManager
    {
        public static NetworkManager main;
        public bool isClient, isServer;
        public Modules.TickManager tickModule;
    }

    public sealed class NetworkAnimator : MonoBehaviour { }
}

namespace PurrNet.Modules
{
    public sealed class TickManager
    {
        private readonly double _firstTick;
        public TickManager(int tickRate, double firstTick) { this.tickRate = tickRate; _firstTick = firstTick; }
        public int tickRate { get; }
        public double tickDeltaDouble => 1.0 / tickRate;
        public double syncedPreciseTick => _firstTick + Time.unscaledTime * (double)tickRate;
    }
}
