/*
 * A map event that queues a cutscene, at most once per room in a session. The player lands, talks,
 * walks to the level's HeartOfTheStorm during the dialog and then gets control back with one dash.
 * The event checks and sets the room-suffixed flag itself instead of calling AddCutscene, which
 * has the same effect for a non-null flag.
 */
using Monocle;
using Celeste.Mod;
using System.Collections;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoMod;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides {
    [CustomEvent("BrisaniaDSides/FakeHeartEvent")]
    class FakeHeartEvent : Entity {
        public FakeHeartEvent()
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level level = scene as Level;
            // The flag is set as soon as the cutscene is queued, so a reload of this room in the
            // same session does not queue it again.
            if(!BrisaniaDSides.CheckLevelFlag(level, FakeHeartCutscene.CutsceneFlag)) {
                FakeHeartCutscene cutscene = new FakeHeartCutscene(fadeInOnSkip: true, endingChapterAfter: false);
                level.Add(cutscene);
                BrisaniaDSides.SetLevelFlag(level, FakeHeartCutscene.CutsceneFlag);
            }
        }
    }
    public class FakeHeartCutscene : CutsceneEntity{
        public Player player;
        public const string CutsceneFlag = "FakeHeartCutsceneFlag";
        public FakeHeartCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(this.Cutscene(level), true));
        }

        private IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            while (!player.OnGround(1)) yield return null;
            
            yield return Textbox.Say("brisania_dsides_finale_remembered_heart", WalkToHeart);
            EndCutscene(level, true);
        }
        private IEnumerator WalkToHeart()
        {
            // With no heart tracked in the scene, the walk is skipped and the player only turns
            // right.
            HeartOfTheStorm Heart = Scene.Tracker.GetEntity<HeartOfTheStorm>();
            if(Heart != null)
            {
                // Walks horizontally until the player's X reaches the heart's center X.
                yield return player.DummyWalkTo(Heart.CenterX, false, 1f, false);
            }
            player.Facing = Facings.Right;
            yield return 1.2f;
            

        }
        public override void OnEnd(Level level) {
            // Runs whether the cutscene finished or was skipped, so the player always leaves with
            // one dash.
            level.Session.Inventory.Dashes = 1;
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int) player.X;
            player.Y = (int) player.Y;
            level.Camera.Position = player.CameraTarget;
            // The event already set this flag when queuing the cutscene, so setting it here
            // changes nothing for this room.
            BrisaniaDSides.SetLevelFlag(level, CutsceneFlag);
        }
    }
}
