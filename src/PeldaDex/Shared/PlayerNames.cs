using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

namespace PeldaDex.Shared
{
    // Reads player names off the game's name tags and makes them safe to show in rich text.
    internal static class PlayerNames
    {
        private static TMP_FontAsset _font;
        private static float _nextFontLookup;

        public static string Of(PlayerController player)
        {
            string text = player != null && player.PlayerNameText != null ? player.PlayerNameText.text : null;
            // Blank or missing name tag text gives null, not an empty name.
            return string.IsNullOrWhiteSpace(text) ? null : ForText(text.Trim());
        }

        /// Swaps every '<' for a look-alike, so no tag in the name can parse.
        public static string Plain(string name)
        {
            // Example: "<b>Al" becomes "‹b>Al" and shows as typed.
            return name.Replace("<", "‹");
        }

        public static string WithoutTags(string name)
        {
            // Drops every tag-shaped piece, known or not.
            return Tag.Replace(name, "");
        }

        /// Closes whatever known tags the name leaves open (tags inside an open <noparse> are ignored),
        /// so its markup can't spill into the text that follows it.
        public static string ForText(string name)
        {
            List<string> stack = new List<string>();   // open closable tags, innermost last (bare closes tolerated)
            bool escaped = false;   // open <noparse> in play - nothing inside it may open or close a tag
            foreach (Match match in Tag.Matches(name))
            {
                // "<#...>" is the colour shorthand and is closed by </color>.
                string tag = match.Groups[2].Value == "#" ? "color" : match.Groups[2].Value.ToLowerInvariant();
                bool close = match.Groups[1].Value == "/";
                // Unknown tags never open anything; inside noparse only its own close counts.
                if (!Closable.Contains(tag) || (escaped && !(close && tag == "noparse"))) continue;
                if (close)
                {
                    // Closes the innermost matching open tag; a close with nothing open is
                    // ignored.
                    int i = stack.LastIndexOf(tag);
                    if (i >= 0) stack.RemoveAt(i);
                }
                else stack.Add(tag);
                escaped = stack.Contains("noparse");
            }
            System.Text.StringBuilder b = new System.Text.StringBuilder(name);
            // Closed innermost first. Example: "<b><i>Al" gains "</i></b>".
            for (int i = stack.Count - 1; i >= 0; i--) b.Append("</").Append(stack[i]).Append('>');
            return b.ToString();
        }

        public static TMP_FontAsset NameTagFont()
        {
            // Tried at most once a second until a name tag turns up; once found, the font is kept.
            if (_font == null && Time.unscaledTime >= _nextFontLookup)
            {
                _nextFontLookup = Time.unscaledTime + 1f;
                PlayerController player = Object.FindAnyObjectByType<PlayerController>();
                if (player != null && player.PlayerNameText != null) _font = player.PlayerNameText.font;
            }
            return _font;
        }

        // The rich-text tags that get closed at the end of a name.
        private static readonly HashSet<string> Closable = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "color", "b", "i", "u", "s", "size", "font", "font-weight", "material", "mark", "gradient",
            "cspace", "mspace", "voffset", "alpha", "indent", "line-height", "line-indent",
            "align", "rotate", "lowercase", "uppercase", "allcaps", "smallcaps", "sup", "sub",
            "width", "margin", "nobr", "link", "style", "noparse"
        };

        /// <summary>
        /// Group 1 is the slash, group 2 the tag name or '#'; anything after the name is ignored.
        /// </summary>
        private static readonly Regex Tag = new Regex(@"<(/?)(#|[A-Za-z][\w-]*)[^<>]*>");
    }
}
