/*
 * Checks the save unlock, the AntiDebugTrigger and the FinaleChain by running play scripts and
 * matching the printed summary. The chain tests join Chain and ChainRooms, whose walk, dash and
 * wait lines bring the player to the chain and land the first hit. The tests then step the Host
 * for the second hit.
 */
using Celeste;
using Monocle;
using Xunit;
using static Tests.Played;

namespace Tests
{
    // Jobs 1 to 3: the save unlock, AntiDebugTrigger and FinaleChain.
    public class BrisaniaDSidesSaveAndChainTests
    {
        /// <summary>
        /// A dsides count below seven is raised to seven unless dsides/0-Prologue is recorded; nine
        /// stays nine and other level sets are untouched.
        /// </summary>
        [Theory]
        [InlineData("levelset dsides 3\n", "levelsets dsides=7 ")]
        [InlineData("levelset dsides 9\n", "levelsets dsides=9 ")]
        [InlineData("levelset dsides 0\narea dsides/0-Prologue\n", "levelsets dsides=0 ")]
        [InlineData("levelset dsides 0\n", "levelsets dsides=7 ")]
        [InlineData("levelset other 2\n", "levelsets other=2 ")]
        public void SaveUnlockRaisesDSidesToSevenWhenStartedOrWithoutPrologue(string save, string levelSets)
        {
            Assert.Contains(levelSets, Run(save + Room).Output);
        }

        /// <summary>
        /// The trigger covers the spawn in room a; gbj is the room it sends the player to.
        /// </summary>
        private const string AntiDebug = Room + "BrisaniaDSides/AntiDebugTrigger 24 144 32 32\nroom gbj 400 0 200 184\nplayer 20 176\nwait 1\n";

        [Fact]
        public void AntiDebugTriggerSendsThePlayerToGbj()
        {
            Assert.Contains("room gbj timerate", Run(AntiDebug).Output);
        }

        [Fact]
        public void AntiDebugTriggerLetsTheDevTesterSaveStay()
        {
            // With the DevTester save the player is expected to stay in room a.
            Assert.Contains("room a timerate", Run("save DevTester\n" + AntiDebug).Output);
        }

        // The player at x 180 beside the chain; gold00 holds an AntiDebugTrigger over its spawn.
        private const string Chain = "room a 0 0 320 184\nsolid 0 176 320 8\nplayer 60 176\nBrisaniaDSides/FinaleChain 200 112 8 64\n";
        private const string ChainRooms = "room end00 400 0 320 184\nplayer 20 176\nroom gold00 800 0 320 184\nplayer 20 176\n"
            + "BrisaniaDSides/AntiDebugTrigger 0 144 64 32\nroom gbj 1200 0 200 184\nplayer 20 176\nwalk 180\ndash 1 0\nwait 0.3\n";

        [Fact]
        public void FinaleChainTakesTwoDashesThenWhitesOutToEnd00()
        {
            // Run ends after the first dash and 0.3 s, so only the first hit sound has played.
            Played played = Run(Chain + ChainRooms);
            Assert.Contains("sound event:/new_content/game/10_farewell/fusebox_hit_1", played.Output);
            Assert.DoesNotContain("fusebox_hit_2", played.Output);
            played.Host.Move("dash 1 0");
            played.Host.Wait(1f);
            // One second after the second dash the level is pause-locked at time rate 0.2; five
            // seconds later it must reach end00 with both back to normal.
            Assert.True(played.Host.Level.PauseLock);
            Assert.Equal(0.2f, Engine.TimeRate);
            played.Host.Wait(5f);
            Assert.Contains("sound event:/new_content/game/10_farewell/fusebox_hit_2", played.Output);
            Assert.Contains("room end00 timerate 1 zoom 1 pauselock False", played.Output);
            Assert.Contains("FinaleGoldenFlag=False", played.Output);
        }

        [Fact]
        public void FinaleChainBrokenWithTheGoldenBerryCollectsItAndGoesToGold00()
        {
            // The berry at x 100 lies on the walk from x 60 to x 180; even though gold00 holds an
            // AntiDebugTrigger over its spawn, the player is expected to stay out of gbj.
            string output = Run(Chain + "goldenBerry 100 168\n" + ChainRooms + "dash 1 0\nwait 6\n").Output;
            Assert.Contains("room gold00 timerate", output);
            Assert.Contains("strawberries a:2", output);
            Assert.Contains("FinaleGoldenFlag=True", output);
            Assert.DoesNotContain("room gbj", output);
        }
    }
}
