/*
 * A map event that queues a cutscene, at most once per room in a session, through AddCutscene. The
 * player lands and Badeline appears above them; after she talks she rises, vanishes and hands back
 * control. The dialog runs BadelineAppears and BadelineVanishes as trigger routines. The badeline
 * field is shared between them and OnEnd, which removes her only if the field is still set.
 */
using Monocle;
using Celeste.Mod;
using System.Collections;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoMod;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides {
    [CustomEvent("BrisaniaDSides/BeyondTheHorizonCutscene")]
    class BeyondTheHorizonCutsceneEvent : Entity {
        public const string flag = "BeyondTheHorizonCutscene";
        public BeyondTheHorizonCutsceneEvent()
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            BrisaniaDSides.AddCutscene(scene as Level, new BeyondTheHorizonCutscene(fadeInOnSkip: true, endingChapterAfter: false), flag);
        }
    }
    partial class BeyondTheHorizonCutscene : CutsceneEntity{
        public Player player;
        public BadelineDummy badeline;
        public BeyondTheHorizonCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
        }

        public override void OnBegin(Level level) {
            player = level.Tracker.GetEntity<Player>();
            // Only the state is set here; the lock and the forced camera update come at the start
            // of the coroutine.
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(this.Cutscene(level), true));
        }

        private IEnumerator Cutscene(Level level) {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            while (!player.OnGround(1)) yield return null;

            yield return Textbox.Say("brisania_dsides_finale_bth_badeline_cutscene", BadelineAppears, BadelineVanishes);
            EndCutscene(level, true);
        }
        private IEnumerator BadelineAppears()
        {
            player.DummyGravity = true;
            player.DummyAutoAnimate = true;
            Level level = SceneAs<Level>();
            Vector2 to = new Vector2(0, 10);
            // The offsets add up to (-36, -70), so she appears 36 pixels left of and 70 pixels
            // above the player's center.
            level.Add(badeline = new BadelineDummy(player.CenterPosition + to + new Vector2(-36f, -80f)));
            // A negative X scale mirrors her sprite horizontally.
            badeline.Sprite.Scale.X = -1f;
            badeline.FloatSpeed = 80f;
            badeline.FloatAccel = 400f;
            level.Displacement.AddBurst(badeline.Center, 0.3f, 8f, 64f, 0.5f, Ease.QuadOut, Ease.QuadOut);
            Audio.Play("event:/char/badeline/appear", badeline.Position);
            yield return 1.2f;



            player.DummyAutoAnimate = true;
            player.DummyGravity = true;
            yield return 0.05f;
            yield return Textbox.Say("brisania_dsides_finale_bth_badeline");

            yield return 0.05f;

            player.DummyAutoAnimate = false;
            player.Sprite.Play("lookUp");
            // The subtitle shows only the first line of the "brisania_dsides_badeline_flees"
            // dialog.
            SubtitleHelper.DisplaySubtitle(ZalrotraHelper.ZalrotraHelper.dialogContent("brisania_dsides_badeline_flees", 0)[0], inBoss: false, returnLocation: true, flipLocation: false);

            badeline.Sprite.Play("fallFast");
            Vector2 from = badeline.Position;
            to = new Vector2(0, -25);
            // The target is 25 pixels above her current position, passed as draw positions, with 2
            // as the last argument.
            yield return BadelinePut(badeline.DrawAt(from), badeline.DrawAt(from + to), 2f);
            badeline.Vanish();

            yield return 1f;
            
            // This inner dialog runs inside the outer dialog's trigger, so the outer dialog waits
            // for it to close.
            yield return Textbox.Say("brisania_dsides_mid_boss_floating");
            

            yield break;
        }
        private IEnumerator BadelineVanishes()
        {
            yield return 0.2f;
            // BadelineAppears may already have made her vanish, and a removed dummy has no level.
            if (badeline.Scene != null) badeline.Vanish();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);

            // Clearing the field keeps OnEnd from removing her a second time.
            badeline = null;
            yield return 0.5f;
            yield break;
        }
        public override void OnEnd(Level level) {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int) player.X;
            player.Y = (int) player.Y;
            // Only non-null when the cutscene ends or is skipped before BadelineVanishes has run.
            if(badeline != null) badeline.RemoveSelf();
            level.Camera.Position = player.CameraTarget;
            BrisaniaDSides.SetLevelFlag(level, BeyondTheHorizonCutsceneEvent.flag);
        }
    }
}
