/*
 * Plays a short scene guarded by the RMCutsceneComplete level flag. The event entity adds the
 * cutscene only while that flag is unset, and sets the flag right away. The cutscene waits for the
 * player to land, walks the player to the room's horizontal center, and runs a dialog whose three
 * triggers make Badeline appear, make her vanish, and make the player pace. On end, whether
 * finished or skipped, it restores the player, adds a Badeline booster at the position given by
 * the event, and sets the flag again.
 */
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/FinaleRememberedCutsceneManager")]
    class FinaleRememberedEvent : Entity
    {
        public FinaleRememberedEvent() : base()
        {
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level level = scene as Level;
            if (!BrisaniaDSides.CheckLevelFlag(level, "RMCutsceneComplete"))
            {
                // The booster goes at the room's horizontal center, 56 px below the top edge.
                FinaleRememberedCutscene cs = new FinaleRememberedCutscene(new Vector2(level.Bounds.Center.X, level.Bounds.Top + 56));
                level.Add(cs);
                BrisaniaDSides.SetLevelFlag(level, "RMCutsceneComplete");
            }
        }
    }
    class FinaleRememberedCutscene : CutsceneEntity
    {
        public Player player;
        public BadelineDummy badeline;
        public Vector2 boosterPos;
        public BadelineBoost booster = null;
        public FinaleRememberedCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
        }
        public FinaleRememberedCutscene(Vector2 position, bool fadeInOnSkip = true, bool endingChapterAfter = false) : this(fadeInOnSkip, endingChapterAfter)
        {
            boosterPos = position;
        }

        public override void OnBegin(Level level)
        {
            player = level.Tracker.GetEntity<Player>();
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level)
        {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            while (!player.OnGround())
            {
                yield return null;
            }
            yield return player.DummyWalkTo(level.Bounds.Center.X);
            // The three coroutines are the dialog's triggers in order: index 0 shows Badeline,
            // index 1 removes her, index 2 makes the player pace.
            yield return Textbox.Say("brisania_dsides_remembered_or_not", BadelineAppears, BadelineVanishes, Ponder);
            EndCutscene(level);
        }

        private IEnumerator Ponder()
        {
            player.Facing = Facings.Right;
            yield return player.DummyWalkTo(player.Position.X + 16);
            yield return 1.2f;
            player.Facing = Facings.Left;
            yield return player.DummyWalkTo(player.Position.X - 8);
            yield return 0.1f;
            yield break;
        }

        private IEnumerator BadelineAppears()
        {
            Vector2 position = Level.GetSpawnPoint(player.Position);
            // Facing is +1 or -1, so Badeline appears 8 px on the side the player faces, measured
            // from the nearest spawn point.
            position.X += 8f * (float)player.Facing;
            badeline = new BadelineDummy(position);
            Level.Add(badeline);
            yield break;
        }

        private IEnumerator BadelineVanishes()
        {
            yield return 0.5f;
            badeline.Vanish();
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            // Cleared after vanishing, so OnEnd only removes Badeline when the scene was skipped
            // before this trigger.
            badeline = null;
            yield return 0.8f;
        }

        public static BadelineBoost CreateBadelineBoost(Vector2 offset)
        {
            Vector2[] nodes = { offset };
            BadelineBoost badelineBoost = new BadelineBoost(nodes, false, false, false, false, false);
            // The global tag keeps the booster from being unloaded on room transitions.
            badelineBoost.Tag = Tags.Global;
            return badelineBoost;
        }

        public override void OnEnd(Level level)
        {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            if (booster == null)
            {
                level.Add(booster = CreateBadelineBoost(boosterPos));

            }
            // Gives back one dash and, below, snaps the position to whole pixels after the dummy
            // walks.
            player.Dashes = 1;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            if (badeline != null)
                badeline.RemoveSelf();
            if (WasSkipped)
            {
                // On skip, the camera jumps straight to the player instead of panning.
                level.Camera.Position = player.CameraTarget;
            }
            BrisaniaDSides.SetLevelFlag(level, "RMCutsceneComplete");
        }
    }
}
