/*
 * As soon as it is added to a level, schedules an end-of-frame teleport of the player to room
 * "c10r01b02" with the respawn intro, and plays a glitch sound.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides{
    [CustomEvent("BrisaniaDSides/BeyondTheHorizonEndPortal")]
    class BeyondTheHorizonEndPortal : Entity {
        public BeyondTheHorizonEndPortal()
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);

            Level level = scene as Level;
           // The teleport waits for the end of the frame, so the room is not changed while the
           // level is still adding entities.
           level.OnEndOfFrame += delegate {
                level.TeleportTo(scene.Tracker.GetEntity<Player>(), "c10r01b02", Player.IntroTypes.Respawn);
                Audio.Play("event:/new_content/game/10_farewell/glitch_medium");
            };
                                                                               
        }
    }
}
