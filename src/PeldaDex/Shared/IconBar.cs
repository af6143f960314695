using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PeldaDex.Shared
{
    /// <summary>
    /// The one row of mod icons at the bottom-right, shared between mods through AppDomain data as
    /// ShellLink shares commands: one Hashtable under IconsKey maps each mod's name to its icon
    /// { pixels, shown(), lit(), click, rightClick }, and the host GameObject stored under HostKey draws
    /// the whole row; when it is gone, the next mod's host takes over.
    /// </summary>
    internal static class IconBar
    {
        public const string IconsKey = "PeldaDex.IconBar.Icons";
        public const string HostKey = "PeldaDex.IconBar.Host";
        public const int PixelsIndex = 0, ShownIndex = 1, LitIndex = 2, ClickIndex = 3, RightClickIndex = 4;
        private const float Size = 32f, Gap = 4f, Margin = 8f;

        /// <summary>The colour of each letter in an icon's rows; '.' and any other letter are clear.</summary>
        private static readonly Dictionary<char, Color> Palette = new Dictionary<char, Color>
        {
            { 'K', new Color(0.1f, 0.1f, 0.12f) }, { 'P', new Color(0.98f, 0.8f, 0.68f) },
            { 'H', new Color(0.45f, 0.27f, 0.12f) }, { 'd', new Color(0.95f, 0.78f, 0.3f) },
            { 'U', new Color(0.3f, 0.55f, 0.95f) }, { 'u', new Color(0.15f, 0.25f, 0.5f) },
            { 'S', new Color(0.95f, 0.4f, 0.35f) }, { 'v', new Color(0.5f, 0.18f, 0.16f) },
        };

        private static GameObject _host;
        /// <summary>Textures this mod made of the icons it drew, by their pixel rows.</summary>
        private static readonly Dictionary<string[], Texture2D> Textures = new Dictionary<string[], Texture2D>();

        /// <summary>Puts this mod's host in place; its OnGUI draws the row while it is the one stored.</summary>
        public static void Patch()
        {
            if (_host != null) return;
            _host = new GameObject("PeldaDex IconBar");
            _host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.AddComponent<IconBarHost>();
        }

        /// <summary>Adds or replaces a mod's icon; pixels are rows of letters, the first row at the top.</summary>
        public static void Add(string mod, string[] pixels, Func<bool> shown, Func<bool> lit, Action click, Action rightClick)
        {
            ShellLink.Table(IconsKey)[mod] = new object[] { pixels, shown, lit, click, rightClick };
        }

        public static void HostGUI(GameObject host)
        {
            // The first host to draw takes the row; a destroyed one compares equal to null.
            if (AppDomain.CurrentDomain.GetData(HostKey) as GameObject == null) AppDomain.CurrentDomain.SetData(HostKey, host);
            if (!ReferenceEquals(AppDomain.CurrentDomain.GetData(HostKey), host)) return;
            Event e = Event.current;
            float x = Screen.width - Margin;
            foreach (DictionaryEntry entry in ShellLink.Table(IconsKey))
            {
                object[] icon = (object[])entry.Value;
                if (!((Func<bool>)icon[ShownIndex])()) continue;
                x -= Size;
                Rect rect = new Rect(x, Screen.height - Margin - Size, Size, Size);
                x -= Gap;
                if (e.type == EventType.MouseDown && rect.Contains(e.mousePosition))
                {
                    // The click is used up here, so nothing else takes it.
                    ((Action)icon[e.button == 1 ? RightClickIndex : ClickIndex])?.Invoke();
                    e.Use();
                }
                else if (e.type == EventType.Repaint)
                {
                    // Unlit icons are drawn faded.
                    GUI.color = ((Func<bool>)icon[LitIndex])() ? Color.white : new Color(1f, 1f, 1f, 0.45f);
                    GUI.DrawTexture(rect, Texture((string)entry.Key, (string[])icon[PixelsIndex]));
                    GUI.color = Color.white;
                }
            }
        }

        /// <summary>Hands the row on to another mod's host when this mod's host was drawing it.</summary>
        public static void HostDestroyed()
        {
            if (ReferenceEquals(AppDomain.CurrentDomain.GetData(HostKey), _host)) AppDomain.CurrentDomain.SetData(HostKey, null);
        }

        private static Texture2D Texture(string mod, string[] pixels)
        {
            if (Textures.TryGetValue(pixels, out Texture2D texture)) return texture;
            texture = new Texture2D(pixels[0].Length, pixels.Length) { name = mod, filterMode = FilterMode.Point };
            for (int row = 0; row < pixels.Length; row++)
            {
                for (int column = 0; column < pixels[row].Length; column++)
                {
                    // Textures count rows from the bottom.
                    texture.SetPixel(column, pixels.Length - 1 - row, Palette.TryGetValue(pixels[row][column], out Color color) ? color : Color.clear);
                }
            }
            texture.Apply();
            Textures[pixels] = texture;
            return texture;
        }
    }
}
