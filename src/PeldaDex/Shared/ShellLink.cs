using System;
using System.Collections;
using UnityEngine;

namespace PeldaDex.Shared
{
    /// <summary>
    /// Shares console commands between mods through AppDomain data: one Hashtable under CommandsKey maps
    /// each lowercased command name to its definition.
    /// </summary>
    internal static class ShellLink
    {
        // The indices into a definition: { mod, usage, help, run(string[] args -> output),
        // complete(string[] args, int argIndex -> candidates, or null for none given) }
        public const string CommandsKey = "PeldaDex.BubbleShell.Commands";
        /// <summary>
        /// Size is the length of a definition array.
        /// </summary>
        public const int ModIndex = 0, UsageIndex = 1, HelpIndex = 2, RunIndex = 3, CompleteIndex = 4, Size = 5;

        public static void Add(string name, string mod, string usage, string help, Func<string[], string> run,
            Func<string[], int, string[]> complete = null)
        {
            // Only framework types (Hashtable, object[], Func) go in, so separately built mods can
            // read each other's entries. Names are lowercased, and a later Add with the same name
            // replaces the earlier one.
            Table()[name.ToLowerInvariant()] = new object[] { mod, usage, help, run, complete };
        }

        /// <summary>Counter bumped by HandBackKeys.</summary>
        public const string HandBackKey = "PeldaDex.BubbleShell.HandBack";

        /// <summary>The frame on which MarkConsoleTyping last ran.</summary>
        public const string TypingKey = "PeldaDex.BubbleShell.TypingFrame";

        public static void HandBackKeys()
        {
            // Starts from 0 when nothing is stored yet.
            AppDomain.CurrentDomain.SetData(HandBackKey, HandBackCount + 1);
        }

        public static int HandBackCount
        {
            // Anything other than an int under the key counts as 0.
            get { return AppDomain.CurrentDomain.GetData(HandBackKey) is int n ? n : 0; }
        }

        /// <summary>True if the console was marked as being typed into this frame or the one before.</summary>
        public static bool ConsoleTyping
        {
            get
            {
                // Example: marked on frame 500, this is true on frames 500 and 501.
                return AppDomain.CurrentDomain.GetData(TypingKey) is int frame
                    && Time.frameCount - frame <= 1;
            }
        }

        /// <summary>Marks the console as being typed into on this frame.</summary>
        public static void MarkConsoleTyping()
        {
            AppDomain.CurrentDomain.SetData(TypingKey, Time.frameCount);
        }

        /// <summary>The shared table under the key: the commands, or another shared part's (PanelStack, IconBar).</summary>
        public static Hashtable Table(string key = CommandsKey)
        {
            // AppDomain data is seen by every mod in the process; any non-Hashtable value under
            // the key is replaced by a new table.
            Hashtable table = AppDomain.CurrentDomain.GetData(key) as Hashtable;
            if (table == null)
            {
                table = new Hashtable();
                AppDomain.CurrentDomain.SetData(key, table);
            }
            return table;
        }
    }
}
