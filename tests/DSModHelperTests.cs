/*
 * Checks three DSModHelper entities through play scripts, plus the module's hook on
 * ClutterDoor.IsLocked called directly. The hook test unloads the module and reloads it in
 * finally, since game state is shared between tests.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Xunit;
using static Tests.Played;

namespace Tests
{
    // Jobs 15 to 17: the flag door, the recolourable heart and the reskinnable strawberry.
    public class DSModHelperTests
    {
        private const string Door = Room + "DSModHelper/FlagControlledClutterDoor 200 144 24 32 flag=door\nwait 0.1\n";

        [Fact]
        public void FlagControlledClutterDoorStaysLockedUntilItsFlagIsSet()
        {
            Played played = Run(Door);
            Assert.Contains("entity FlagControlledClutterDoor (200, 144)\n", played.Output);
            played.Host.Level.Session.SetFlag("door");
            played.Host.Wait(0.1f);
            // After the door flag is set, 0.1 s is enough for the door to stop colliding.
            Assert.Contains("entity FlagControlledClutterDoor (200, 144) not collidable", played.Output);
        }

        [Fact]
        public void ClutterDoorHookKeepsTheGameCheckForOtherDoorsAndUnloadTakesItOff()
        {
            Session session = new Session();
            ClutterDoor plain = new ClutterDoor(new EntityData(), Vector2.Zero, session);
            // A plain door built from empty EntityData still follows the game's own
            // oshiro_clutter_door_open flag while the hook is loaded.
            Assert.True(plain.IsLocked(session));
            session.SetFlag("oshiro_clutter_door_open");
            Assert.False(plain.IsLocked(session));
            EverestModule module = Everest.Modules.Single(loaded => loaded.GetType().Name == "DSModHelper");
            module.Unload();
            try
            {
                Played played = new Played(Door);
                played.Host.Level.Session.SetFlag("door");
                played.Host.Run();
                // With the module unloaded, setting the flag must leave the door collidable: the
                // expected line ends right after the position.
                Assert.Contains("entity FlagControlledClutterDoor (200, 144)\n", played.Output);
            }
            finally
            {
                module.Load();
            }
        }

        /// <summary>
        /// Both colours, with and without the #, read as ARGB; red 255 and 0 become 191 and 64,
        /// halfway to 128, and the light becomes 255 and 127, halfway to 255.
        /// </summary>
        [Theory]
        [InlineData("#FFFF0000", "colour {R:191 G:64 B:64 A:255} light {R:255 G:127 B:127 A:255}")]
        [InlineData("FF00FF00", "colour {R:64 G:191 B:64 A:255} light {R:127 G:255 B:127 A:255}")]
        public void RecolourableHeartTintsHeartgem3HalfwayToGrayAndItsLightHalfwayToWhite(string colour, string tint)
        {
            Assert.Contains("entity RecolourableHeart (100, 100) sprite heartgem3 (idle) " + tint, Run(Room + $"DSModHelper/RecolourableHeart 100 100 colour={colour}\nwait 0.1\n").Output);
        }

        private const string Berry = Room + "DSModHelper/ReskinnableStrawberry 150 100 sprite=berryA ghostSprite=berryGhost\nwait 0.1\n";

        [Fact]
        public void ReskinnableStrawberryUsesItsSprite()
        {
            Assert.Contains("entity ReskinnableStrawberry (150, 100) sprite berryA (idle)", Run(Berry).Output);
        }

        [Fact]
        public void ReskinnableStrawberryAlreadyCollectedUsesItsGhostSprite()
        {
            // With the collected line before the room, the berry is expected to load with its
            // ghost sprite.
            Assert.Contains("entity ReskinnableStrawberry (150, 100) sprite berryGhost (idle)", Run("collected a 1\n" + Berry).Output);
        }
    }
}
