/*
 * Registers one console command, "sync", through ShellLink. Run turns its arguments into a reply
 * string, and Group appends who else is in sync or why nobody is.
 */
using System.Linq;
using PeldaDex.Shared;

namespace EmoteSync
{
    /// <summary>
    /// The mod's console commands. EmoteController.SetEmoteAnim is routed
    /// through SetEmoteAnimPatch, so a console emote gets synced like a key one.
    /// </summary>
    internal static class ShellCommands
    {
        /// <summary>
        /// The completion callback offers "on" and "off" for the first argument and nothing after
        /// it.
        /// </summary>
        public static void Register() => ShellLink.Add("sync", "Emote Sync", "sync [on | off]",
            "sync says whether emote sync is on and who else has it on. sync on / sync off turn it on or off (like its key). While it's on, Bubble Shell's emote and sit commands start in sync with the group too.",
            Run, (args, index) => index == 0 ? new[] { "on", "off" } : null);

        private static string Run(string[] args)
        {
            var sync = SyncController.Instance;
            // The controller may not exist yet if the command runs before it's created.
            if (sync == null) return "! Emote Sync isn't ready yet.";
            if (args.Length > 0)
            {
                // Matched case-insensitively; any other word gets the usage line.
                var word = args[0].ToLowerInvariant();
                if (word == "on" || word == "off")
                {
                    var turningOn = word == "on";
                    // Asking for the current state changes nothing.
                    if (sync.IsOn == turningOn) return $"~ Emote sync is already {word}.";
                    sync.SetOn(turningOn);
                    return turningOn ? $"Emote sync is on.{Group(sync)}" : "Emote sync is off.";
                }
                return "! Usage: sync, sync on or sync off.";
            }
            return sync.IsOn ? $"Emote sync is on.{Group(sync)}" : "Emote sync is off. sync on turns it on.";
        }

        private static string Group(SyncController sync)
        {
            if (!sync.InLobby) return " It starts when you join a session.";
            // GroupIds are raw 64-bit ids, wrapped in CSteamID to look up names.
            var others = sync.GroupIds.Select(id => SyncController.Name(new Steamworks.CSteamID(id))).ToList();
            return others.Count > 0 ? " In sync with: " + string.Join(", ", others) + "." : " Nobody else has it on yet.";
        }
    }
}
