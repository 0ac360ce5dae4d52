/*
 * Plays each cutscene through the Played harness. A test builds a map script from the shared Room,
 * Event and Rooms pieces, sometimes with extra lines such as dash blocks, settings or backdrops.
 * It then advances game time with Host.Wait or with waits inside the script. Finally it checks
 * entities found by type name with All, values collected with Sample, and the logged lines in
 * Output. The waits are seconds of game time chosen to fall before or after steps of each
 * cutscene, so changing a cutscene's timing moves them.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Celeste;
using Monocle;
using Xunit;
using static Tests.Played;

namespace Tests
{
    // Jobs 10 to 14: the Badeline, horizon and ending cutscenes.
    public class BrisaniaDSidesBadelineTests
    {
        [Fact]
        public void BadelineBlocksChainLaunchesThePlayerBreaksTheBlocksAndFalls()
        {
            // Two dash blocks, each 16 by 32, are placed at x 200 and 240; the later count of two
            // break sounds expects one per block.
            Played played = new Played(Room + Event("BadelineBlocksChainEvent") + "dashBlock 200 144 16 32\ndashBlock 240 144 16 32\n" + Rooms);
            played.Host.Wait(5.8f);
            Assert.Single(played.All("BadelineBoss"));
            // At 5.8 s the player is still in the air, above y 176, and invincibility has been
            // switched on for the launch.
            Assert.True(played.Host.Player.Y < 176f);
            Assert.True(SaveData.Instance.Assists.Invincible);
            played.Host.Wait(2.1f);
            // 2.1 s later the player has landed at y 176, the invincibility setting is given back,
            // and time is slowed to 0.2.
            Assert.Equal(176f, played.Host.Player.Y);
            Assert.False(SaveData.Instance.Assists.Invincible);
            Assert.Equal(0.2f, Engine.TimeRate);
            Assert.Empty(played.All("DashBlock"));
            played.Host.Wait(18f);
            Assert.Equal(2, Regex.Matches(played.Output, "sound event:/dash_block/break").Count);
            // After the cutscene the next room is entered with time rate and zoom back at 1 and
            // the player holding one dash.
            Assert.Contains("room c07r03 timerate 1 zoom 1", played.Output);
            Assert.Contains("dashes 1", played.Output);
        }

        [Fact]
        public void BadelineBlocksChainSkippedMidLaunchGivesBackTheInvincibilitySetting()
        {
            Played played = new Played(Room + Event("BadelineBlocksChainEvent") + Rooms);
            played.Host.Wait(5.8f);
            // Skipping during the launch must turn invincibility off at once; the room change
            // follows within 0.1 s.
            played.Host.Move("skip");
            Assert.False(SaveData.Instance.Assists.Invincible);
            played.Host.Wait(0.1f);
            Assert.Contains("room c07r03 timerate 1", played.Output);
        }

        /// <summary>
        /// Settings lines go first, then a badeline_glitch backdrop, the room, the event and the
        /// following rooms.
        /// </summary>
        private static string PreBattle(string settings) => settings + "backdrop badeline_glitch\n" + Room + Event("BadelinePreBattle") + Rooms;

        [Fact]
        public void BadelinePreBattleGlitchesBadelineIntoTheBossThenLeavesForC12r01()
        {
            Played played = new Played(PreBattle(""));
            // At least one value of Glitch.Value sampled over the first 2 s must be above 0.
            Assert.Contains(played.Sample(2f, () => Glitch.Value), value => value > 0f);
            Assert.Single(played.All("BadelineDummy"));
            played.Host.Wait(3f);
            Assert.Empty(played.All("BadelineDummy"));
            Assert.Single(played.All("BadelineBoss"));
            played.Host.Wait(3f);
            Assert.Contains("player walks to x 112", played.Output);
            // Each .* stops at a newline, so exactly one line lies between each pair of glitch
            // sounds, and glitch_long is logged on the line right after the room change to c12r01.
            Assert.Matches("glitch_medium\n.*\n.*glitch_short\n.*\n.*glitch_medium\n.*\n.*glitch_short\n.*\n.*room c12r01\n.*glitch_long", played.Output);
            Assert.Contains("entity GlitchEffect (-800, 0) persistent", played.Output);
            played.Host.Wait(3f);
            Assert.Contains("backdrop badeline_glitch visible True alpha 1", played.Output);
        }

        [Fact]
        public void BadelinePreBattleWithFlashesOffFadesTheBackdropsIn()
        {
            Played played = new Played(PreBattle("flashes off\n"));
            Backdrop backdrop = played.Host.Level.Foreground.Backdrops.Single();
            // With flashes off, the backdrop's alpha must pass through values strictly between 0
            // and 1, and Glitch.Value must stay at 0 for the whole 7 s.
            Assert.Contains(played.Sample(2f, () => backdrop.FadeAlphaMultiplier), alpha => alpha > 0f && alpha < 1f);
            Assert.Equal(0f, played.Sample(7f, () => Glitch.Value).Max());
        }

        [Fact]
        public void BeyondTheHorizonBadelineRisesAndFleesWithASubtitle()
        {
            Played played = new Played(Room + Event("BeyondTheHorizonCutscene"));
            played.Host.Wait(1f);
            Entity badeline = played.All("BadelineDummy").Single();
            float start = badeline.Y;
            // Y decreases upward, so a lowest Y of start minus 25 over the 4 s sample means
            // Badeline rises exactly 25 pixels.
            Assert.Equal(start - 25f, played.Sample(4f, () => badeline.Y).Min());
            played.Host.Wait(8f);
            Assert.Contains("say brisania_dsides_finale_bth_badeline: ", played.Output);
            Assert.Contains("subtitle: Not now. I'm not ready.\n", played.Output);
            Assert.Contains("say brisania_dsides_mid_boss_floating", played.Output);
            Assert.Single(Regex.Matches(played.Output, "sound event:/char/badeline/disappear"));
            Assert.Contains("flags BeyondTheHorizonCutscene__a", played.Output);
            Assert.Empty(played.All("BadelineDummy"));
        }

        [Fact]
        public void BeyondTheHorizonSkippedEarlyLeavesNoBadeline()
        {
            // The script itself waits 2 s, skips, and then waits 1 s more.
            Played played = Run(Room + Event("BeyondTheHorizonCutscene") + "wait 2\nskip\nwait 1\n");
            Assert.Empty(played.All("BadelineDummy"));
            Assert.Contains("flags BeyondTheHorizonCutscene__a", played.Output);
        }

        [Fact]
        public void BeyondTheHorizonEndPortalTeleportsAtTheEndOfTheFrame()
        {
            string output = Run(Room + Event("BeyondTheHorizonEndPortal") + Rooms + "wait 0.5\n").Output;
            // The \1 backreference requires the same time stamp on both lines, so the teleport and
            // its glitch sound must be logged at one game time.
            Assert.Matches(@"(\[\S+\]) room c10r01b02\n\1 sound event:/new_content/game/10_farewell/glitch_medium", output);
        }

        [Fact]
        public void HocNeFerisEndingCrumblesEachPictureInItsSectionThenMovesOn()
        {
            Played played = new Played(Room + Event("HocNeFerisEnding") + Rooms);
            played.Host.Wait(1f);
            Assert.True(played.Host.Level.PauseLock);
            // The start of the end_of_the_universe music is read from its log time stamp, and
            // every later wait is measured from it.
            float start = float.Parse(Regex.Match(played.Output, @"\[(\S+)\] sound event:/brisania_dsides/end_of_the_universe").Groups[1].Value);
            // Added to the 1 s already waited, this reaches about 28.7 s after the music starts,
            // before any picture has crumbled.
            played.Host.Wait(start + 28.7f - 1f);
            Assert.Empty(played.All("BrokenImagePiece"));
            for (int section = 1; section <= 4; section++)
            {
                // Waits until 0.05 s before start + 28.8 + 4.114 × section, measured against the
                // level's time; for section 1 that is start + 32.864 s. At each of these points,
                // all 14 × 8 = 112 pieces present must be broken.
                played.Host.Wait(start + 28.8f + 4.114f * section - 0.05f - played.Host.Level.RawTimeActive);
                var pieces = played.All("BrokenImagePiece").ToList();
                Assert.Equal(14 * 8, pieces.Count);
                Assert.All(pieces, piece => Assert.True((bool)piece.GetType().GetField("broken").GetValue(piece)));
            }
            played.Host.Wait(6f);
            Assert.Contains("say brisania_dsides_finale_hocneferis_2: But we made it here, together.", played.Output);
            Assert.Contains("stopped event:/brisania_dsides/end_of_the_universe", played.Output);
            // The move to c08r01 must restore time rate and zoom to 1 and clear the pause lock
            // that was set during the ending.
            Assert.Contains("room c08r01 timerate 1 zoom 1 pauselock False", played.Output);
            Assert.Contains("player (152, 136)", played.Output);
            Assert.Contains("flags HocNeFerisEnding__c08r01", played.Output);
        }
    }
}
