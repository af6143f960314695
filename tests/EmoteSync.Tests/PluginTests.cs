/*
 * Runs the plug-in inside a separate game process per test and checks the text that process
 * prints. Play feeds a whole script of console commands at once and splits the output into one
 * chunk per command, so each test asserts on the chunk at the index of the command it cares about.
 * The tests run one after another. The tests cover the sync toggle, the group kept from chat
 * messages, emote and focus timing in ticks, join prompts, the on-screen window, notice and icon,
 * and the sync shell command.
 */
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmoteSync.Tests
{
    /// <summary>
    /// Each test types commands into the stand-in game, which loads the plug-in afresh, and reads what it
    /// prints. Game time runs only with the commands, so ticks repeat exactly: the clock starts at tick
    /// 1000, runs 20 ticks a second, and loading takes one frame (0.02 s).
    /// </summary>
    public class PluginTests
    {
        /// <summary>What each command printed: [0] is the load, [n] the n-th command's.</summary>
        private static string[] Play(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "StandInGame.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using Process game = Process.Start(start);
            // Every command is written up front and input is then closed, so the game reads to end
            // of input and exits; without the close, ReadToEnd would wait forever.
            game.StandardInput.Write(string.Join("\n", commands) + "\n");
            game.StandardInput.Close();
            // Reading all output before WaitForExit keeps a full output pipe from stalling the
            // child while the test waits for it to exit.
            string output = game.StandardOutput.ReadToEnd();
            game.WaitForExit();
            // Every "> " prompt at a line start opens a new chunk, so chunk 0 is what loading
            // printed and chunk n follows the n-th command; any output line that itself began with
            // "> " would shift the indices.
            return Regex.Split(output, "^> ", RegexOptions.Multiline);
        }

        /// <summary>
        /// The quotes are part of the constant because show prints window names quoted, so matching
        /// the bare name would not be enough.
        /// </summary>
        private const string Window = "\"PeldaDex Emote Sync window\"";

        [Fact]
        public void Loads_and_registers_the_sync_command()
        {
            string[] o = Play("shell sync");
            Assert.Contains("Emote Sync 0.3.6 loaded. Press F7 to turn emote sync on or off.", o[0]);
            Assert.Contains("Emote sync is off. sync on turns it on.", o[1]);
        }

        [Fact]
        public void ToggleKey_turns_sync_on_and_off_and_tells_the_lobby()
        {
            string[] o = Play("key F7", "key F7");
            Assert.Contains("[Lobby] You: OTES1 on", o[1]);
            Assert.Contains("[Lobby] You: OTES1 off", o[2]);
        }

        [Fact]
        public void Keys_are_ignored_while_the_player_types()
        {
            // The key press while typing is chunk 2 and must not announce anything to the lobby;
            // chunk 3 confirms the state never changed.
            string[] o = Play("set tasks IsWriting true", "key F7", "shell sync");
            Assert.DoesNotContain("OTES1", o[2]);
            Assert.Contains("Emote sync is off.", o[3]);
        }

        [Fact]
        public void Window_shows_on_turning_on_and_PanelKey_hides_and_shows_it()
        {
            // Odd chunks after 1 are the shows: after turning on, after the first F6, after the
            // second F6, and after turning off.
            string[] o = Play("key F7", "show", "key F6", "show", "key F6", "show", "key F7", "show");
            Assert.Contains($"text {Window} at 764,983 393x85: <b>Emote Sync</b> | In sync with nobody else yet", o[2]);
            Assert.Contains("click blocker \"Emote Sync window blocker\" at 764,983 393x85", o[2]);
            Assert.DoesNotContain(Window, o[4]);
            Assert.Contains(Window, o[6]);
            Assert.DoesNotContain(Window, o[8]);
        }

        [Fact]
        public void Window_stays_shut_when_ShowPanel_is_false()
        {
            string[] o = Play("config ShowPanelByDefault false", "key F7", "show");
            Assert.DoesNotContain(Window, o[3]);
        }

        [Fact]
        public void Group_follows_on_here_off_and_leaving()
        {
            // The first here arrives before sync is on, and only the on message gets a here reply;
            // the later off, the departure and the unknown oops message together leave the group
            // empty.
            string[] o = Play("key F7", "say alex OTES1 here", "say bo OTES1 on", "wait 0.1", "show", "shell sync",
                "say alex OTES1 off", "leave bo", "wait 0.1", "show", "say alex OTES1 oops 1", "shell sync");
            Assert.DoesNotContain("You: OTES1 here", o[2]);
            Assert.Contains("[Lobby] You: OTES1 here", o[3]);
            Assert.Contains("In sync with Alex, Bo", o[5]);
            Assert.Contains("Emote sync is on. In sync with: Alex, Bo.", o[6]);
            Assert.Contains("In sync with nobody else yet", o[10]);
            Assert.Contains("Nobody else has it on yet.", o[12]);
        }

        [Fact]
        public void Notices_say_who_turned_sync_on_and_go_after_a_few_seconds()
        {
            // The four-second wait outlasts the notice. With ShowNotices false, turning sync on
            // ourselves shows none.
            string[] o = Play("say alex OTES1 on", "wait 0.1", "show", "wait 4", "show", "config ShowNotices false", "key F7", "show");
            Assert.Contains("\"PeldaDex Emote Sync notice\" at 831,16 258x42: Alex turned emote sync on.", o[3]);
            Assert.DoesNotContain("notice", o[5]);
            Assert.DoesNotContain("notice", o[8]);
        }

        [Fact]
        public void Own_emote_is_sent_and_started_at_its_tick()
        {
            // The emote is scheduled for tick 1021. After 0.9 s of waiting the clock is about tick
            // 1018, so the animator is still in state 0. The further 0.2 s carries it past 1021,
            // and emote 1 is then playing as state 102.
            string[] o = Play("key F7", "say alex OTES1 here", "emote 1", "wait 0.9", "show", "wait 0.2", "show");
            Assert.Contains("[Lobby] You: OTES1 emote 1 1021", o[3]);
            Assert.Contains("animator You: state 0,", o[5]);
            Assert.Contains("player: Emote", o[7]);
            Assert.Contains("animator You: state 102,", o[7]);
        }

        [Fact]
        public void Emote_plays_at_once_when_off_or_alone()
        {
            // Before F7, sync is off. After the off message, no one else in the group has it on.
            // In both cases the emote starts at once without an emote message.
            string[] o = Play("say alex OTES1 here", "emote 1", "show", "key F7", "say alex OTES1 off", "emote 2", "show");
            Assert.DoesNotContain("OTES1 emote", string.Join("", o));
            Assert.Contains("animator You: state 102,", o[3]);
            Assert.Contains("animator You: state 103,", o[7]);
        }

        [Fact]
        public void Group_emote_starts_here_at_their_tick()
        {
            // The target tick is 1030. About 1.3 s gives roughly tick 1026, before the start; the
            // further 0.2 s passes 1030, so state 103 appears only in the second show.
            string[] o = Play("key F7", "say alex OTES1 here", "say alex OTES1 emote 2 1030", "wait 1.3", "show", "wait 0.2", "show");
            Assert.Contains("animator You: state 0,", o[5]);
            Assert.Contains("animator You: state 103,", o[7]);
        }

        [Fact]
        public void Emote_messages_are_ignored_when_invalid_or_not_from_the_group()
        {
            // An index out of range, an index that is not a number, and a sender who never joined
            // the group are all rejected, so state stays 0 even after tick 1010 has passed.
            string[] o = Play("key F7", "say alex OTES1 here", "say alex OTES1 emote 99 1010", "say alex OTES1 emote x 1010",
                "say bo OTES1 emote 1 1010", "wait 1", "show");
            Assert.Contains("animator You: state 0,", o[7]);
        }

        [Fact]
        public void Others_late_copies_are_lined_up_unless_AlignOthers_is_off()
        {
            // Alex's copy starts about 0.1 s late. With alignment it is moved to our own
            // normalized time, 0.093. Without alignment it keeps its own progress, 0.033.
            string[] script = { "key F7", "say alex OTES1 here", "say alex OTES1 emote 2 1030", "wait 1.6", "play alex 103", "wait 0.1", "show" };
            string[] o = Play(script);
            Assert.Contains("animator You: state 103, normalized time 0.093", o[7]);
            Assert.Contains("animator Alex: state 103, normalized time 0.093", o[7]);
            // The extra config command shifts every chunk index up by one.
            o = Play(new[] { "config AlignOthers false" }.Concat(script).ToArray());
            Assert.Contains("animator Alex: state 103, normalized time 0.033", o[8]);
        }

        [Fact]
        public void Picked_focus_is_sent_unless_SyncFocus_is_off()
        {
            // Focus 1 goes out with state 202, the same number that joining focus 1 shows on the
            // animator below.
            string[] o = Play("key F7", "say alex OTES1 here", "focus 1", "config SyncFocus false", "focus 0");
            Assert.Contains("[Lobby] You: OTES1 focus 1 202", o[3]);
            Assert.DoesNotContain("OTES1 focus", o[5]);
        }

        [Fact]
        public void Group_focus_is_joined_and_switched_to()
        {
            // Bo never joined the group, so Bo's focus message is ignored and the player stays on
            // focus 2.
            string[] o = Play("key F7", "say alex OTES1 here", "say alex OTES1 focus 1 202", "show", "say alex OTES1 focus 2 203", "show", "say bo OTES1 focus 0 201", "show");
            Assert.DoesNotContain("You: OTES1 focus", string.Join("", o));
            Assert.Contains("animator You: state 202,", o[4]);
            Assert.Contains("animator You: state 203,", o[6]);
            Assert.Contains("player: Idle, focus 2", o[8]);
        }

        [Fact]
        public void Join_waits_for_typing_to_end()
        {
            // While typing, the join waits behind a prompt with focus still off; once typing
            // stops, the next frame joins focus 0.
            string[] o = Play("key F7", "say alex OTES1 here", "set tasks IsWriting true", "say alex OTES1 focus 0 201", "wait 0.1", "show",
                "set tasks IsWriting false", "wait 0.1", "show");
            Assert.Contains("Joining Alex's Reading once you finish typing. | <b>Join now</b>", o[6]);
            Assert.Contains("player: Idle, focus off", o[6]);
            Assert.Contains("player: Idle, focus 0", o[9]);
        }

        [Fact]
        public void Join_now_stops_the_emote_and_joins_and_the_game_never_sees_the_click()
        {
            // The prompt covers 723 to 1197 across and 72 to 136 down, so the click at 960,110
            // hits Join now. The click at 100,500 lies outside it and reaches the game.
            string[] o = Play("key F7", "say alex OTES1 here", "emote 0", "wait 1.1", "say alex OTES1 focus 1 202", "wait 0.1", "show",
                "click 960 110", "show", "emote 0", "wait 1.1", "click 100 500");
            Assert.Contains("\"PeldaDex Emote Sync prompt\" at 723,72 474x64: Joining Alex's Sketching once your emote finishes. | <b>Join now</b>", o[7]);
            Assert.DoesNotContain("[Game]", o[8]);
            Assert.Contains("player: Idle, focus 1", o[9]);
            Assert.Contains("[Game] The click stops the player's emote.", o[12]);
        }

        [Fact]
        public void Join_in_the_air_offers_no_Join_now_and_is_given_up()
        {
            // The click at 940,90 lands on the prompt, but the prompt ends at "land." with no Join
            // now. After 1.1 s in total, more than JoinWaitSeconds, the join is dropped.
            string[] o = Play("config JoinWaitSeconds 1", "key F7", "say alex OTES1 here", "set movement GroundState Air",
                "say alex OTES1 focus 0 201", "wait 0.5", "click 940 90", "show", "wait 0.6", "show");
            Assert.Contains(": Joining Alex's Reading once you land.\n", o[8]);
            Assert.Contains("Gave up joining Alex's Reading (you land first).", o[10]);
            Assert.Contains("player: Idle, focus off", o[10]);
        }

        [Fact]
        public void Unfocusable_ground_blocks_a_join_unless_Focus_Anywhere_allows_any_ground()
        {
            // Prepending anyground moves the final show from chunk 6 to chunk 7.
            string[] script = { "key F7", "say alex OTES1 here", "set focus _focusable false", "say alex OTES1 focus 0 201", "wait 0.1", "show" };
            Assert.Contains("once you stand somewhere you can focus.", Play(script)[6]);
            Assert.Contains("player: Idle, focus 0", Play(new[] { "anyground" }.Concat(script).ToArray())[7]);
        }

        [Fact]
        public void Focus_loops_are_kept_at_the_tick_clock_while_sync_is_on()
        {
            // At 1.14 s the clock is at tick 1022.8, 51.14 s: 0.785 into a 4 s loop. Bo's loop, begun
            // with sync off, is left 0.5 s in.
            string[] o = Play("key F7", "play alex 201", "wait 0.5", "key F7", "play bo 201", "wait 0.5", "show");
            Assert.Contains("animator Alex: state 201, normalized time 0.785", o[7]);
            // Bo's loop was begun with sync off and is left alone: 0.5 s of a 4 s loop gives
            // 0.125.
            Assert.Contains("animator Bo: state 201, normalized time 0.125", o[7]);
        }

        [Fact]
        public void Icon_click_toggles_sync_and_right_click_the_window()
        {
            // The click at 1890,1050 falls inside the 32x32 icon at 1880,1040. The right-click
            // hides the window instead of toggling sync. After ShowIcon is turned off, one frame
            // is enough for the icon to vanish.
            string[] o = Play("show", "click 1890 1050", "show", "rclick 1890 1050", "show", "click 1890 1050", "config ShowIcon false", "wait 0.1", "show");
            Assert.Contains("icon \"Emote Sync\" at 1880,1040 32x32, unlit", o[1]);
            Assert.Contains("[Lobby] You: OTES1 on", o[2]);
            Assert.Contains("icon \"Emote Sync\" at 1880,1040 32x32, lit", o[3]);
            Assert.DoesNotContain(Window, o[5]);
            Assert.Contains("[Lobby] You: OTES1 off", o[6]);
            Assert.DoesNotContain("icon", o[9]);
        }

        [Fact]
        public void Sync_command_turns_sync_on_and_off_completes_and_shows_usage()
        {
            // "ON" is matched regardless of case, so it reports that sync is already on. "maybe"
            // falls through to the usage line.
            string[] o = Play("shell sync on", "shell sync ON", "shell sync off", "shell sync maybe", "complete sync", "complete sync on");
            Assert.Contains("Emote sync is on. Nobody else has it on yet.", o[1]);
            Assert.Contains("~ Emote sync is already on.", o[2]);
            Assert.Contains("Emote sync is off.", o[3]);
            Assert.Contains("! Usage: sync, sync on or sync off.", o[4]);
            Assert.Contains("on off", o[5]);
            // Once both words are given, completion offers nothing, so the chunk holds only the
            // command text and empty lines.
            Assert.Equal("complete sync on\n\n", o[6]);
        }
    }
}
