// The stand-in game: a console program playing the host's part. It builds a small world like the game's
// (the local player, two other lobby members, the managers, a GameSettings with a few emotes and
// focuses, a Steam lobby and a running tick clock), loads the plug-in the way BepInEx does, and runs the
// commands typed on standard input, one a line (the README lists them), at 50 frames a second of game
// time. It prints the plug-in's log, the lobby's chat and what `show` finds on screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using PurrNet;
using PurrNet.Modules;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    private const ulong LobbyId = 109775241000000001, FirstPlayerId = 76561198000000001;
    private static readonly int AnimState = Animator.StringToHash("AnimState");
    private static readonly Dictionary<string, GameObject> Players = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Component> Objects = new Dictionary<string, Component>(StringComparer.OrdinalIgnoreCase);
    private static BaseUnityPlugin _plugin;

    private static void Main()
    {
        Build();
        _plugin = Load(Path.Combine(AppContext.BaseDirectory, "EmoteSync.dll"));
        Engine.Frame();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Console.WriteLine("> " + line.Trim());
            try { Run(words); }
            catch (Exception error) { Console.WriteLine($"! {(error.InnerException ?? error).Message}"); }
        }
    }

    // As BepInEx does: finds the [BepInPlugin] class, adds it to a GameObject (so its Awake runs) and
    // lists it in Chainloader.PluginInfos.
    private static BaseUnityPlugin Load(string path)
    {
        // Only the first class carrying [BepInPlugin] is loaded, while BepInEx loads every plug-in
        // class it finds in the assembly.
        Type type = Assembly.LoadFrom(path).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        // Each plug-in gets a GameObject of its own, named after its type, while BepInEx adds all
        // plug-ins to one shared manager object.
        var plugin = (BaseUnityPlugin)new GameObject(type.FullName).AddComponent(type);
        Chainloader.PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID] = new BepInEx.PluginInfo { Instance = plugin };
        return plugin;
    }

    private static void Build()
    {
        Animator.Clips[0] = (1f, true);                                               // idle
        foreach ((int state, float length, bool loop) in new[] { (101, 2f, false), (102, 1.5f, true), (103, 3f, true),   // emotes
            (201, 4f, true), (202, 3f, true), (203, 5f, true), (211, 4f, true), (212, 3f, true), (213, 5f, true) })      // focuses
            Animator.Clips[state] = (length, loop);
        GameSettings settings = ScriptableSingleton<GameSettings>.I;
        settings.EmoteAnimStates.AddRange(new[] { 101, 102, 103 });
        settings._animationStates.AddRange(new[] { 201, 202, 203 });
        settings._animationStatesWater.AddRange(new[] { 211, 212, 213 });
        settings.FocusIsSummerDLC.AddRange(new[] { false, false, true });
        FocusType[] focusTypes = { FocusType.Reading, FocusType.Sketching, FocusType.Knitting };
        settings.FocusTypesForNames.AddRange(focusTypes);

        // The managers, InputManager first so the game reads the mouse before it acts on it.
        var managers = new GameObject("Managers");
        Objects["input"] = managers.AddComponent<InputManager>();
        managers.AddComponent<EventSystem>();
        Objects["tasks"] = managers.AddComponent<TaskManager>();
        Objects["fishing"] = managers.AddComponent<FishingManager>();
        Objects["basketball"] = managers.AddComponent<BasketBallManager>();
        Objects["data"] = managers.AddComponent<DataManager>();
        managers.AddComponent<SettingsController>().FocusNamesStrings.AddRange(new[] { "Reading", "Sketching", "Knitting" });
        managers.AddComponent<MultiplayerManager>().LobbyCode = LobbyId.ToString();
        var hill = new GameObject("Music hill");
        hill.transform.position = new Vector3(80f, 0f, 80f);
        managers.AddComponent<MainSceneManager>().MusicHillTransform = hill.transform;
        PlayerPanelController panel = managers.AddComponent<PlayerPanelController>();
        TextChannelManager main = managers.AddComponent<TextChannelManager>();

        SteamMatchmaking.Lobby = new CSteamID(LobbyId);
        SteamMatchmaking.Me = new CSteamID(FirstPlayerId);
        string[] names = { "You", "Alex", "Bo" };
        for (int i = 0; i < names.Length; i++)
        {
            var player = new GameObject("Player " + names[i]);
            player.transform.position = new Vector3(i * 3f, 0f, 0f);
            player.AddComponent<Animator>();
            player.AddComponent<PlayerMovementController>();
            player.AddComponent<EmoteController>();
            player.AddComponent<PlayerAnimationController>();
            player.AddComponent<PlayerFocusController>()._simpledFocusTypes.AddRange(focusTypes);
            var tag = new GameObject("Name tag");
            tag.transform.SetParent(player.transform, false);
            var controller = player.AddComponent<PlayerController>();
            controller.PlayerNameText = tag.AddComponent<TextMeshPro>();
            controller.PlayerNameText.text = names[i];
            var id = new CSteamID(FirstPlayerId + (ulong)i);
            panel.PlayerSteamIDs.Add(id.ToString());
            panel.PlayerControllers.Add(controller);
            SteamMatchmaking.Members.Add(id);
            SteamMatchmaking.Names[id.m_SteamID] = names[i];
            Players[names[i]] = player;
        }
        main.MainMovementController = Players["You"].GetComponent<PlayerMovementController>();
        main.MainAnimationController = Players["You"].GetComponent<PlayerAnimationController>();
        Objects["movement"] = main.MainMovementController;
        Objects["focus"] = Players["You"].GetComponent<PlayerFocusController>();
        NetworkManager.main = new NetworkManager { isClient = true, tickModule = new TickManager(20, 1000) };
    }

    private static void Run(string[] w)
    {
        switch (w[0].ToLowerInvariant())
        {
            case "wait":
                Frames((int)Math.Round(float.Parse(w[1], CultureInfo.InvariantCulture) / Engine.FrameSeconds));
                break;
            case "key":
                Engine.Key(Enum.Parse<KeyCode>(w[1], true));
                Frames(3);
                break;
            case "click":
            case "rclick":
                Engine.Click(float.Parse(w[1], CultureInfo.InvariantCulture), float.Parse(w[2], CultureInfo.InvariantCulture), w[0] == "click" ? 0 : 1);
                Frames(3);
                break;
            case "emote":
                Players["You"].GetComponent<EmoteController>().SetEmoteAnim(int.Parse(w[1]));
                break;
            case "focus":
                var focus = Players["You"].GetComponent<PlayerFocusController>();
                focus._currentFocusMainIndex = int.Parse(w[1]);
                focus.SetFocus();
                break;
            case "set":
                Set(Objects[w[1]], w[2], w[3]);
                break;
            case "say":
                SteamMatchmaking.Post(Member(w[1]), Encoding.ASCII.GetBytes(string.Join(" ", w.Skip(2))));
                break;
            case "leave":
                SteamMatchmaking.Leave(Member(w[1]));
                break;
            case "play":
                Players[w[1]].GetComponent<Animator>().SetInteger("AnimState", int.Parse(w[2]));
                break;
            case "shell":
                Console.WriteLine(((Func<string[], string>)Command(w[1])[3])(w.Skip(2).ToArray()));
                break;
            case "complete":
                string[] args = w.Skip(2).ToArray();
                Console.WriteLine(string.Join(" ", ((Func<string[], int, string[]>)Command(w[1])[4])?.Invoke(args, args.Length) ?? new string[0]));
                break;
            case "anyground":
                new GameObject("Focus Anywhere").AddComponent<FocusAnywhere>();
                Chainloader.PluginInfos["cylatec.ontogether.focusanywhere"] = new BepInEx.PluginInfo { Instance = Object.FindAnyObjectByType<FocusAnywhere>() };
                break;
            case "config":
                _plugin.Config.Entries.First(e => e.Key.Equals(w[1], StringComparison.OrdinalIgnoreCase)).SetSerializedValue(w[2]);
                break;
            case "show":
                Show();
                break;
            default:
                Console.WriteLine("! Unknown command; the README lists them.");
                break;
        }
    }

    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Frame();
    }

    private static CSteamID Member(string name) => new CSteamID(SteamMatchmaking.Names.First(n => n.Value.Equals(name, StringComparison.OrdinalIgnoreCase)).Key);

    // A console command as the console plug-in finds it: { mod, usage, help, run, complete }.
    private static object[] Command(string name)
        => (object[])((System.Collections.Hashtable)AppDomain.CurrentDomain.GetData("PeldaDex.BubbleShell.Commands"))[name.ToLowerInvariant()];

    // Sets a field or property, public or not, from its text.
    private static void Set(object target, string member, string text)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;
        FieldInfo field = target.GetType().GetField(member, flags);
        PropertyInfo property = field == null ? target.GetType().GetProperty(member, flags) : null;
        Type type = field?.FieldType ?? property?.PropertyType ?? throw new ArgumentException($"{target.GetType().Name} has no {member}.");
        object value = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        if (field != null) field.SetValue(target, value);
        else property.SetValue(target, value);
    }

    private static void Show()
    {
        Console.WriteLine($"time {Time.unscaledTime:0.00}s, tick {NetworkManager.main.tickModule.syncedPreciseTick:0.0}");
        foreach (TextMeshProUGUI text in Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
        {
            var box = (RectTransform)text.transform.parent;
            Console.WriteLine($"text \"{box.transform.parent.name}\" at {box.anchoredPosition.x:0},{-box.anchoredPosition.y:0} {box.sizeDelta.x:0}x{box.sizeDelta.y:0}: {text.text.Replace("\n", " | ")}");
        }
        foreach (Image area in Object.FindObjectsByType<Image>(FindObjectsSortMode.None).Where(i => i.raycastTarget))
        {
            var rect = (RectTransform)area.transform;
            Console.WriteLine($"click blocker \"{rect.parent.name}\" at {rect.anchoredPosition.x:0},{Screen.height - rect.anchoredPosition.y - rect.sizeDelta.y:0} {rect.sizeDelta.x:0}x{rect.sizeDelta.y:0}");
        }
        foreach ((Rect rect, Texture texture, Color color) in Engine.Drawn)
            Console.WriteLine($"icon \"{texture.name}\" at {rect.x:0},{rect.y:0} {rect.width:0}x{rect.height:0}, {(color.a < 1f ? "unlit" : "lit")}");
        var movement = (PlayerMovementController)Objects["movement"];
        var focus = (PlayerFocusController)Objects["focus"];
        Console.WriteLine($"player: {movement.PlayerAnimationState}, focus {(focus.IsFocus ? focus._currentFocusMainIndex.ToString() : "off")}");
        foreach ((string name, GameObject player) in Players)
        {
            Animator animator = player.GetComponent<Animator>();
            Console.WriteLine($"animator {name}: state {animator.GetInteger(AnimState)}, normalized time {animator.GetCurrentAnimatorStateInfo(0).normalizedTime:0.000}");
        }
    }

    /// <summary>Focus Anywhere, another plug-in, installed with its AnyGround setting on.</summary>
    [BepInPlugin("cylatec.ontogether.focusanywhere", "Focus Anywhere", "1.0.0")]
    private sealed class FocusAnywhere : BaseUnityPlugin
    {
        private void Awake() => Config.Bind("Focus", "AnyGround", true, "Lets the player focus on any ground.");
    }
}
