// Stand-in for Steamworks.NET (Steam can't be had here): one lobby with members; a chat line sent to it
// is printed and reaches every member's callbacks, our own echo included, as Steam does. Members' lines
// and departures come from the stand-in game. Only the members the project and the stand-in game call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID(0);
        public ulong m_SteamID;
        public CSteamID(ulong id) => m_SteamID = id;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.Equals(b);
        public static bool operator !=(CSteamID a, CSteamID b) => !a.Equals(b);
    }

    [Flags]
    public enum EChatMemberStateChange : uint
    {
        k_EChatMemberStateChangeEntered = 1, k_EChatMemberStateChangeLeft = 2, k_EChatMemberStateChangeDisconnected = 4,
        k_EChatMemberStateChangeKicked = 8, k_EChatMemberStateChangeBanned = 16,
    }

    public enum EChatEntryType { k_EChatEntryTypeChatMsg = 1 }

    public struct LobbyChatMsg_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUser; public uint m_iChatID; }
    public struct LobbyChatUpdate_t { public ulong m_ulSteamIDLobby, m_ulSteamIDUserChanged; public uint m_rgfChatMemberStateChange; }

    public sealed class Callback<T>
    {
        private static readonly List<Action<T>> Handlers = new List<Action<T>>();
        /// <summary>
        /// Handlers run at once, inside Post and on the caller's thread, while Steam queues
        /// callbacks until SteamAPI.RunCallbacks is called.
        /// </summary>
        public static Callback<T> Create(Action<T> handler) { Handlers.Add(handler); return new Callback<T>(); }
        internal static void Post(T value) { foreach (Action<T> handler in Handlers.ToArray()) handler(value); }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => SteamMatchmaking.Me;
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID id) => SteamMatchmaking.Names.TryGetValue(id.m_SteamID, out string name) ? name : "[unknown]";
    }

    public static class SteamMatchmaking
    {
        private static readonly List<(CSteamID Sender, byte[] Body)> Chat = new List<(CSteamID, byte[])>();
        /// <summary>The lobby and who is in it, set up by the stand-in game.</summary>
        public static CSteamID Lobby, Me;
        public static readonly List<CSteamID> Members = new List<CSteamID>();
        public static readonly Dictionary<ulong, string> Names = new Dictionary<ulong, string>();

        public static int GetNumLobbyMembers(CSteamID lobby) => lobby == Lobby ? Members.Count : 0;

        public static bool SendLobbyChatMsg(CSteamID lobby, byte[] body, int size) => lobby == Lobby && Post(Me, body.Take(size).ToArray());

        /// <summary>
        /// The lobby argument is ignored, and chatId indexes the stub's single chat list.
        /// </summary>
        public static int GetLobbyChatEntry(CSteamID lobby, int chatId, out CSteamID sender, byte[] data, int size, out EChatEntryType type)
        {
            (sender, byte[] body) = Chat[chatId];
            type = EChatEntryType.k_EChatEntryTypeChatMsg;
            int length = Math.Min(size, body.Length);
            Array.Copy(body, data, length);
            return length;
        }

        /// <summary>A member's chat line, sent to the whole lobby.</summary>
        public static bool Post(CSteamID sender, byte[] body)
        {
            if (!Members.Contains(sender)) return false;
            Chat.Add((sender, body));
            Console.WriteLine($"[Lobby] {SteamFriends.GetFriendPersonaName(sender)}: {Encoding.ASCII.GetString(body)}");
            Callback<LobbyChatMsg_t>.Post(new LobbyChatMsg_t { m_ulSteamIDLobby = Lobby.m_SteamID, m_ulSteamIDUser = sender.m_SteamID, m_iChatID = (uint)(Chat.Count - 1) });
            return true;
        }

        public static void Leave(CSteamID member)
        {
            if (!Members.Remove(member)) return;
            Console.WriteLine($"[Lobby] {SteamFriends.GetFriendPersonaName(member)} left.");
            Callback<LobbyChatUpdate_t>.Post(new LobbyChatUpdate_t { m_ulSteamIDLobby = Lobby.m_SteamID, m_ulSteamIDUserChanged = member.m_SteamID,
                m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft });
        }
    }
}
