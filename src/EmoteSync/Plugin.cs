/*
 * BepInEx entry point. On load it sets the shared log and settings and applies every Harmony patch
 * in the assembly. It then creates a hidden object that survives scene loads, runs SyncController
 * and registers the console command.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EmoteSync
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "cylatec.ontogether.emotesync";
        public const string PluginName = "Emote Sync";
        public const string PluginVersion = "0.3.6";

        internal static ManualLogSource Log;
        internal static Settings Settings;

        private GameObject _host;

        private void Awake()
        {
            // Set before patching and before SyncController is added, since patch and controller
            // code reads them.
            Log = Logger;
            Settings = new Settings(Config);
            new Harmony(PluginGuid).PatchAll();
            PeldaDex.Shared.IconBar.Patch();
            _host = new GameObject("EmoteSync");
            _host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_host);
            _host.AddComponent<SyncController>();
            ShellCommands.Register();
            Log.LogInfo($"{PluginName} {PluginVersion} loaded. Press {Settings.ToggleKey.Value} to turn emote sync on or off.");
        }

        private void OnDestroy()
        {
            // Destroying the host removes SyncController with it.
            if (_host != null) Destroy(_host);
        }
    }
}
