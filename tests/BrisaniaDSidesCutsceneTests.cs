/*
 * Plays cutscene events through Played scripts and checks what they print and leave behind. Most
 * tests put an event trigger over the spawn at (40, 176) with Event. They then either Run the
 * whole script, whose wait lines let the cutscene finish, or build a Played and step Host.Wait to
 * look at state at chosen moments. Waits on one Host add up, so each later check sees the sum of
 * the earlier waits.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Tests.Played;

namespace Tests
{
    // Jobs 4 to 9: the summit, heart, remembered, reconciliation and final cutscenes.
    public class BrisaniaDSidesCutsceneTests
    {
        [Fact]
        public void SummitFCutsceneWalksToTheCentreAndLeavesASecretRefill()
        {
            // Eight seconds lets the cutscene end; x 160 is the middle of the 320-wide room, where
            // the player is expected to stop with state 0.
            Played played = Run(Room + Event("SummitFCutscene") + "wait 8\n");
            Assert.Contains("say brisania_dsides_summit_start_f_event: Something is waiting here.", played.Output);
            Assert.Contains("player (160, 176) state 0", played.Output);
            Assert.Contains("entity BoostRefill (160, 64) global\n", played.Output);
            // dynamic lets the test read the refill's Type member without the entity's type at
            // compile time.
            dynamic refill = played.All("BoostRefill").Single();
            Assert.Equal("Secret", refill.Type.ToString());
            Assert.Contains("flags SummitFChainCutsceneFlag__a", played.Output);
        }

        [Fact]
        public void SummitFCutsceneSkippedEarlyStillLeavesOneRefill()
        {
            // Skipping 0.3 s in leaves the player at the spawn, yet exactly one refill must exist.
            Played played = Run(Room + Event("SummitFCutscene") + "wait 0.3\nskip\nwait 1\n");
            Assert.Single(played.All("BoostRefill"));
            Assert.Contains("player (40, 176)", played.Output);
        }

        [Fact]
        public void SummitDEndSceneHoldsThePlayerUntilTheThirdTrigger()
        {
            // The player starts in the air at y 120 inside the trigger, and the waits add up, so
            // the checks fall at 1, 3.5 and 6.5 seconds: held at y 120 at 3.5 s, then on the floor
            // at y 176 with zoom back to 1 by 6.5 s.
            Played played = new Played("room a 0 0 320 184\nsolid 0 176 320 8\nplayer 40 120\neventTrigger 24 100 32 32 event=BrisaniaDSides/SummitDEndSceneEvent\n");
            played.Host.Wait(1f);
            Assert.Equal(2f, played.Host.Level.Zoom);
            played.Host.Wait(2.5f);
            Assert.Equal(120f, played.Host.Player.Y);
            played.Host.Wait(3f);
            Assert.Equal(176f, played.Host.Player.Y);
            Assert.Equal(1f, played.Host.Level.Zoom);
        }

        [Fact]
        public void FakeHeartEventWalksToTheHeartOncePerRoom()
        {
            // The walk crosses a second trigger for the same event.
            string output = Run(Room + Event("FakeHeartEvent") + "ZalrotraHelper/HeartOfTheStorm 260 160\n"
                + "eventTrigger 200 144 16 32 event=BrisaniaDSides/FakeHeartEvent\nwait 8\n").Output;
            // The walk from x 40 to the heart at x 260 passes the trigger at x 200, so a single
            // say match shows the event did not play twice.
            Assert.Contains("player (260, 176) state 0 dashes 1", output);
            Assert.Single(Regex.Matches(output, "say brisania_dsides_finale_remembered_heart: A heart"));
            Assert.Contains("flags FakeHeartCutsceneFlag__a", output);
        }

        [Fact]
        public void FakeHeartEventWithoutAHeartPlaysWithoutWalking()
        {
            // With no HeartOfTheStorm in the room the dialogue still plays and the player stays at
            // the spawn.
            string output = Run(Room + Event("FakeHeartEvent") + "wait 5\n").Output;
            Assert.DoesNotContain("player walks", output);
            Assert.Contains("say brisania_dsides_finale_remembered_heart: It isn't real", output);
            Assert.Contains("player (40, 176) state 0 dashes 1", output);
        }

        [Fact]
        public void FinaleRememberedCutsceneLeavesAGlobalOrbAndOneDash()
        {
            Played played = new Played(Room + Event("FinaleRememberedCutsceneManager"));
            // Sample(4f) runs 240 frames and reads the count after each; at least one frame must
            // hold exactly one BadelineDummy.
            Assert.Contains(played.Sample(4f, () => played.All("BadelineDummy").Count()), count => count == 1);
            played.Host.Wait(6f);
            Assert.Contains("player walks to x 160", played.Output);
            Assert.Contains("sound event:/char/badeline/disappear", played.Output);
            Assert.Contains("entity BadelineBoost (160, 56) global\n", played.Output);
            Assert.Contains("dashes 1", played.Output);
            Assert.Contains("flags RMCutsceneComplete__a", played.Output);
        }

        [Fact]
        public void ReconciliationCutsceneMakesBadelineVanishAndLeavesAnOrb()
        {
            Played played = Run(Room + Event("ReconciliationEvent") + "wait 8\n");
            Assert.Contains("player walks to x 232", played.Output);
            Assert.Contains("say brisania_dsides_finale_reconciliation", played.Output);
            Assert.Contains("sound event:/char/badeline/disappear", played.Output);
            Assert.Empty(played.All("BadelineDummy"));
            Assert.Contains("entity BadelineBoost (280, 84) global\n", played.Output);
            Assert.Contains("flags ReconciliationCutsceneFlag__a", played.Output);
        }

        [Fact]
        public void FinalCutsceneWakesTheoThenCompletesTheArea()
        {
            Played played = new Played(Room + Event("FinalCutsceneEvent"));
            played.Host.Wait(1f);
            object cutscene = played.All("FinalCutscene").Single();
            // After one second the private fade field, read by reflection, must still be 0.
            Assert.Equal(0f, cutscene.GetType().GetField("fade", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(cutscene));
            played.Host.Wait(3f);
            Assert.Contains("entity NPC (202, 160) sprite theo (wakeup)", played.Output);
            // The dot does not match a newline, so area complete must be printed on the line right
            // after the say line.
            Assert.Matches("say brisania_dsides_waking_up: What... happened\\?\n.*area complete", played.Output);
        }
    }
}
