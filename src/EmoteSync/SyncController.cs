using System.Collections.Generic;
using System.Linq;
using PeldaDex.Shared;
using PurrNet.Modules;
using Steamworks;
using TMPro;
using UnityEngine;

namespace EmoteSync
{
    /// <summary>
    /// Joins every part: turns sync on and off, keeps the group from the lobby's messages, starts synced
    /// emotes at their tick, joins the group's focus, and draws the sync window, the notices, the join
    /// prompt and the icon.
    /// </summary>
    internal sealed class SyncController : MonoBehaviour
    {
        private const float NoticeSeconds = 4f;
        private const float NoticeTop = 16f, PromptTop = 72f;
        /// <summary>Above Photo Mode's controls, which take order 0.</summary>
        private const int PanelOrder = 1;

        public static SyncController Instance { get; private set; }

        /// <summary>
        /// True while the mouse is over the shown join prompt, so InputPatch keeps that click from the game.
        /// </summary>
        public static bool IsMouseOverPrompt => Instance != null && Instance.PromptShown && ClickBlocker.MouseIn(Instance._promptRect);

        public bool IsOn { get; private set; }
        public bool InLobby => _lobby.InLobby;
        /// <summary>The other members who have sync on.</summary>
        public IEnumerable<ulong> GroupIds => _group;

        private readonly LobbyChannel _lobby = new LobbyChannel();
        private readonly PhaseAligner _aligner = new PhaseAligner();
        private readonly FocusLocker _locker = new FocusLocker();
        private readonly HashSet<ulong> _group = new HashSet<ulong>();
        private readonly TextBox _panel = new TextBox("Emote Sync window", TextAlignmentOptions.Center);
        private readonly TextBox _notice = new TextBox("Emote Sync notice", TextAlignmentOptions.Center);
        private readonly TextBox _prompt = new TextBox("Emote Sync prompt", TextAlignmentOptions.Center);
        private ClickBlocker _panelBlocker, _promptBlocker;
        private bool _panelOpen;
        private Rect _panelRect, _promptRect;
        private string _noticeText;
        private float _noticeUntil;

        /// <summary>The emote that starts at _emoteTick, or -1.</summary>
        private int _emote = -1;
        private uint _emoteTick;
        /// <summary>True while sync starts an emote itself, so SetEmoteAnimPatch lets it through.</summary>
        private bool _starting;

        // The focus being joined: whose, which, until when, and what is in the way (null: no join waits).
        private CSteamID _joinFrom;
        private FocusType _joinType;
        private int _joinAnim;
        private float _joinUntil;
        private string _waitingFor;
        private bool _canClear;

        private bool Grouped => IsOn && InLobby && _group.Count > 0;
        private bool PanelShown => IsOn && _panelOpen && !PanelStack.Hidden;
        private bool PromptShown => _waitingFor != null && !PanelStack.Hidden;
        /// <summary>The focus being joined, as the prompt and the notices name it.</summary>
        private string JoinFocusName => $"{Name(_joinFrom)}'s {Game.FocusName(_joinType)}";

        private void Awake()
        {
            Instance = this;
            _panelBlocker = new ClickBlocker("Emote Sync window blocker");
            _promptBlocker = new ClickBlocker("Emote Sync prompt blocker");
            _lobby.MessageReceived += OnMessage;
            _lobby.MemberLeft += id => Drop(id.m_SteamID, "left");
            _lobby.LobbyChanged += OnLobbyChanged;
            IconBar.Add(Plugin.PluginName, Icon.Pixels, () => Plugin.Settings.ShowIcon.Value, () => IsOn, Toggle, TogglePanel);
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _panel.Destroy();
            _notice.Destroy();
            _prompt.Destroy();
            _panelBlocker.Destroy();
            _promptBlocker.Destroy();
        }

        public void SetOn(bool on)
        {
            if (on == IsOn) return;
            IsOn = on;
            _panelOpen = on && Plugin.Settings.ShowPanel.Value;
            _lobby.Send(on ? "on" : "off");
            if (!on) StopAll();
            Notice(on ? "Emote sync is on." : "Emote sync is off.");
        }

        private void Toggle() => SetOn(!IsOn);

        private void TogglePanel()
        {
            if (IsOn) _panelOpen = !_panelOpen;
        }

        /// <summary>Drops what runs only while on and in one lobby: a waiting emote or join, the aligner, the focus loops.</summary>
        private void StopAll()
        {
            _emote = -1;
            _waitingFor = null;
            _aligner.Stop();
            _locker.Reset();
        }

        private void OnLobbyChanged()
        {
            _group.Clear();
            StopAll();
            if (IsOn) _lobby.Send("on");
        }

        private void Update()
        {
            _lobby.Poll();
            TaskManager tasks = MonoSingleton<TaskManager>.I;
            // Keys are the player's typing while they write in the chat or the console.
            if (!(tasks != null && tasks.IsWriting) && !ShellLink.ConsoleTyping)
            {
                if (Input.GetKeyDown(Plugin.Settings.ToggleKey.Value)) Toggle();
                else if (Input.GetKeyDown(Plugin.Settings.PanelKey.Value)) TogglePanel();
            }
            TickManager ticks = Game.Ticks;
            if (_emote >= 0 && ticks != null && ticks.syncedPreciseTick >= _emoteTick) StartEmote(ticks);
            _aligner.Update(ticks);
            if (IsOn && Plugin.Settings.SyncFocus.Value) _locker.Update(ticks);
            if (_waitingFor != null) TryJoin();
        }

        private void LateUpdate()
        {
            _panel.LateUpdate();
            _notice.LateUpdate();
            _prompt.LateUpdate();
            _panelBlocker.Update(PanelShown, _panelRect);
            _promptBlocker.Update(PromptShown, _promptRect);
        }

        private void OnGUI()
        {
            if (PanelShown)
            {
                string text = PanelText();
                _panelRect = PanelStack.Place(Plugin.PluginName, PanelOrder, _panel.Measure(text));
                _panel.Draw(_panelRect, text);
            }
            if (Plugin.Settings.ShowNotices.Value && Time.unscaledTime < _noticeUntil)
                _notice.Draw(Centred(NoticeTop, _notice.Measure(_noticeText)), _noticeText);
            if (!PromptShown) return;
            string prompt = $"Joining {JoinFocusName} once {_waitingFor}." + (_canClear ? "\n<b>Join now</b>" : "");
            _promptRect = Centred(PromptTop, _prompt.Measure(prompt));
            Event e = Event.current;
            if (_canClear && e.type == EventType.MouseDown && e.button == 0 && _promptRect.Contains(e.mousePosition))
            {
                e.Use();
                FocusJoin.ClearWay();
                TryJoin();
            }
            else _prompt.Draw(_promptRect, prompt);
        }

        private string PanelText()
        {
            string who = !InLobby ? "nobody: you're not in a session"
                : _group.Count == 0 ? "nobody else yet"
                : string.Join(", ", _group.Select(id => Name(new CSteamID(id))));
            return $"<b>Emote Sync</b>\nIn sync with {who}\n{Plugin.Settings.ToggleKey.Value}: turn sync off    {Plugin.Settings.PanelKey.Value}: hide this window";
        }

        private static Rect Centred(float top, Vector2 size) => new Rect((Screen.width - size.x) / 2f, top, size.x, size.y);

        /// <summary>A player's name as shown in the window and the notices: tags removed, trimmed.</summary>
        public static string Name(CSteamID id) => PlayerNames.WithoutTags(Game.PlayerName(id)).Trim();

        private void Notice(string text)
        {
            _noticeText = text;
            _noticeUntil = Time.unscaledTime + NoticeSeconds;
        }

        private void Drop(ulong id, string what)
        {
            if (_group.Remove(id)) Notice($"{Name(new CSteamID(id))} {what}.");
        }

        private void OnMessage(CSteamID sender, string[] words)
        {
            ulong id = sender.m_SteamID;
            bool fromGroup = IsOn && _group.Contains(id);
            switch (words[0])
            {
                case "on":
                    _group.Add(id);
                    if (IsOn) _lobby.Send("here");
                    Notice($"{Name(sender)} turned emote sync on.");
                    break;
                case "here":
                    if (_group.Add(id)) Notice($"{Name(sender)} has emote sync on.");
                    break;
                case "off":
                    Drop(id, "turned emote sync off");
                    break;
                case "emote":
                    if (fromGroup && words.Length > 2 && int.TryParse(words[1], out int emote) && uint.TryParse(words[2], out uint tick)
                        && emote >= 0 && emote < Game.EmoteCount) Schedule(emote, tick);
                    break;
                case "focus":
                    if (fromGroup && Plugin.Settings.SyncFocus.Value && words.Length > 2 && int.TryParse(words[1], out int type) && int.TryParse(words[2], out int anim))
                    {
                        _joinFrom = sender;
                        _joinType = (FocusType)type;
                        _joinAnim = anim;
                        _joinUntil = Time.unscaledTime + Plugin.Settings.JoinWaitSeconds.Value;
                        TryJoin();
                    }
                    break;
            }
        }

        /// <summary>
        /// Takes over the player's pick of an emote: tells the group, and starts it here at the same tick,
        /// LeadTime from now. False leaves it to the game.
        /// </summary>
        public bool TryTakeOver(int emoteIndex)
        {
            TickManager ticks = Game.Ticks;
            if (_starting || !Grouped || ticks == null || emoteIndex < 0 || emoteIndex >= Game.EmoteCount) return false;
            uint tick = (uint)(ticks.syncedPreciseTick + Plugin.Settings.LeadTime.Value * ticks.tickRate);
            if (!_lobby.Send($"emote {emoteIndex} {tick}")) return false;
            Schedule(emoteIndex, tick);
            return true;
        }

        private void Schedule(int emote, uint tick)
        {
            _emote = emote;
            _emoteTick = tick;
        }

        private void StartEmote(TickManager ticks)
        {
            int emote = _emote;
            _emote = -1;
            PlayerAnimationController player = NetworkSingleton<TextChannelManager>.I?.MainAnimationController;
            if (player == null) return;
            _starting = true;
            try { Game.SetEmoteAnim(Game.GetEmoteController(player), emote); }
            finally { _starting = false; }
            _aligner.Begin(Game.EmoteAnimState(emote), _emoteTick, ticks);
        }

        /// <summary>Tells the group of a focus the player picked (SetFocusPatch calls it after the game's SetFocus).</summary>
        public void OnLocalFocusPicked(PlayerFocusController focus)
        {
            if (!Grouped || !Plugin.Settings.SyncFocus.Value || !focus.IsFocus) return;
            PlayerAnimationController player = focus.GetComponent<PlayerAnimationController>();
            List<FocusType> types = Game.SimpledFocusTypes(focus);
            int index = Game.FocusMainIndex(focus);
            if (player == null || index < 0 || index >= types.Count) return;
            _lobby.Send($"focus {(int)types[index]} {Game.GetAnimator(player).GetInteger(Game.AnimStateParam)}");
        }

        /// <summary>Joins the waiting focus if nothing is in the way; gives up once JoinWaitSeconds have passed.</summary>
        private void TryJoin()
        {
            bool joined = FocusJoin.Join(_joinType, _joinAnim, out string why, out _canClear);
            bool done = joined || why == null || Time.unscaledTime >= _joinUntil;
            _waitingFor = done ? null : why;
            if (!done) return;
            Notice(joined ? $"Joined {JoinFocusName}." : why == null ? $"Can't join {JoinFocusName} here." : $"Gave up joining {JoinFocusName} ({why} first).");
        }
    }
}
