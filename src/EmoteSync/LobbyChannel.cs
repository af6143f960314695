using System;
using System.Text;
using Steamworks;
using UnityEngine;

namespace EmoteSync
{
    /// <summary>
    /// The Steam lobby chat used for sync messages. One string message per event,
    /// prefixed "OTES1", sent while the emote is being chosen so everyone has it
    /// before the starting moment. The lobby is found from MultiplayerManager, so
    /// this works whether the player hosted or joined, and follows them as they
    /// move between lobbies.
    /// </summary>
    internal sealed class LobbyChannel
    {
        /// <summary>
        /// The first word of every sync message. Chat lines with any other first word are ignored.
        /// </summary>
        private const string Tag = "OTES1";

        public CSteamID Lobby { get; private set; } = CSteamID.Nil;
        public bool InLobby => Lobby != CSteamID.Nil;
        public CSteamID Me { get; private set; } = CSteamID.Nil;

        /// <summary>
        /// Sender and the words after the prefix.
        /// </summary>
        public event System.Action<CSteamID, string[]> MessageReceived;

        /// <summary>
        /// Someone left, was disconnected, kicked or banned.
        /// </summary>
        public event System.Action<CSteamID> MemberLeft;
        public event System.Action LobbyChanged;

        private Callback<LobbyChatMsg_t> _chatMsg;
        private Callback<LobbyChatUpdate_t> _chatUpdate;
        private float _nextPoll;
        /// <summary>
        /// Chat entries longer than 512 bytes are cut to this size when read.
        /// </summary>
        private readonly byte[] _buffer = new byte[512];

        public void Poll()
        {
            // Checks at most once per second of unscaled time, so a paused or slowed game still
            // notices lobby changes.
            if (Time.unscaledTime < _nextPoll) return;
            _nextPoll = Time.unscaledTime + 1f;
            var lobby = ReadLobby();
            // Events fire only when the lobby actually changes, not on every poll.
            if (lobby == Lobby) return;
            Lobby = lobby;
            if (InLobby)
            {
                Me = SteamUser.GetSteamID();
                // Created once and kept across lobbies. The handlers compare against the current
                // Lobby, so messages from an old lobby are dropped.
                _chatMsg ??= Callback<LobbyChatMsg_t>.Create(OnChatMsg);
                _chatUpdate ??= Callback<LobbyChatUpdate_t>.Create(OnChatUpdate);
            }
            Plugin.Log.LogInfo(InLobby ? $"In lobby {Lobby}." : "Left the lobby.");
            LobbyChanged?.Invoke();
        }

        /// <summary>
        /// Sends "message". False if not in a lobby or Steam refused.
        /// </summary>
        public bool Send(string message)
        {
            if (!InLobby) return false;
            // ASCII encoding turns any non-ASCII character into '?'. The receiver splits on single
            // spaces, so a word that contains a space arrives as two words.
            var bytes = Encoding.ASCII.GetBytes(Tag + " " + message);
            var sent = SteamMatchmaking.SendLobbyChatMsg(Lobby, bytes, bytes.Length);
            if (!sent) Plugin.Log.LogWarning($"Steam didn't send \"{message}\".");
            return sent;
        }

        public static string NameOf(CSteamID id)
        {
            try { return SteamFriends.GetFriendPersonaName(id); }
            catch (System.Exception) { return id.ToString(); }
        }

        private static CSteamID ReadLobby()
        {
            try
            {
                var multiplayer = MonoSingleton<MultiplayerManager>.I;
                // LobbyCode must parse as a nonzero decimal SteamID, otherwise there is no lobby.
                if (multiplayer == null || !ulong.TryParse(multiplayer.LobbyCode, out var id) || id == 0) return CSteamID.Nil;
                var lobby = new CSteamID(id);
                // A member count of zero means Steam doesn't see this client in the lobby.
                return SteamMatchmaking.GetNumLobbyMembers(lobby) > 0 ? lobby : CSteamID.Nil;
            }
            catch (System.Exception) { return CSteamID.Nil; }
        }

        private void OnChatMsg(LobbyChatMsg_t msg)
        {
            if (msg.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            var size = SteamMatchmaking.GetLobbyChatEntry(Lobby, (int)msg.m_iChatID, out var sender, _buffer, _buffer.Length, out _);
            // Steam echoes our own messages back, so they are skipped here.
            if (size <= 0 || sender == Me) return;
            // Trailing NULs from the sender are stripped before splitting.
            var line = Encoding.ASCII.GetString(_buffer, 0, size).TrimEnd('\0');
            var parts = line.Split(' ');
            // A message needs the tag plus at least one word.
            if (parts.Length < 2 || parts[0] != Tag) return;   // someone else's chat
            // Handler errors are logged here, so one bad message can't escape into Steam's
            // callback dispatch.
            try { MessageReceived?.Invoke(sender, parts.AsSpan(1).ToArray()); }
            catch (System.Exception error) { Plugin.Log.LogError($"Failed to handle \"{line}\" from {NameOf(sender)}: {error}"); }
        }

        private void OnChatUpdate(LobbyChatUpdate_t update)
        {
            if (update.m_ulSteamIDLobby != Lobby.m_SteamID) return;
            // Membership changes are bit flags. Any of these four counts as leaving.
            const uint gone = (uint)(EChatMemberStateChange.k_EChatMemberStateChangeLeft
                | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected
                | EChatMemberStateChange.k_EChatMemberStateChangeKicked
                | EChatMemberStateChange.k_EChatMemberStateChangeBanned);
            if ((update.m_rgfChatMemberStateChange & gone) != 0)
                MemberLeft?.Invoke(new CSteamID(update.m_ulSteamIDUserChanged));
        }
    }
}
