using System;
using UnityEngine;

namespace PeldaDex.Shared
{
    /// <summary>
    /// Panels of several mods at the bottom centre of the screen, stacked so none covers another, shared
    /// through AppDomain data as ShellLink shares commands: one Hashtable under PanelsKey maps each
    /// panel's name to { order, height, frame last placed }. While true is stored under HiddenKey (a
    /// photo is being taken), every panel is hidden.
    /// </summary>
    internal static class PanelStack
    {
        public const string PanelsKey = "PeldaDex.PanelStack.Panels";
        public const string HiddenKey = "PeldaDex.PanelStack.Hidden";
        public const int OrderIndex = 0, HeightIndex = 1, FrameIndex = 2;
        private const float Margin = 12f, Gap = 8f;

        /// <summary>Set by the mod that takes photos, through HiddenKey.</summary>
        public static bool Hidden
        {
            get { return AppDomain.CurrentDomain.GetData(HiddenKey) is bool hidden && hidden; }
        }

        /// <summary>
        /// Where a panel of this size goes this frame: centred, above every panel of a lower order
        /// placed this frame or the one before. Call it on each OnGUI the panel is drawn.
        /// </summary>
        public static Rect Place(string name, int order, Vector2 size)
        {
            var panels = ShellLink.Table(PanelsKey);
            panels[name] = new object[] { order, size.y, Time.frameCount };
            float below = Margin;
            foreach (object[] panel in panels.Values)
            {
                // Example: Photo Mode's 60-high controls at order 0 put an order-1 panel 80 up.
                if ((int)panel[OrderIndex] < order && Time.frameCount - (int)panel[FrameIndex] <= 1) below += (float)panel[HeightIndex] + Gap;
            }
            return new Rect((Screen.width - size.x) / 2f, Screen.height - below - size.y, size.x, size.y);
        }
    }
}
