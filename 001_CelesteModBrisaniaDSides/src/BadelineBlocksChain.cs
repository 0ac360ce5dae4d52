/*
 * A map event that queues a cutscene: Badeline appears, launches the player with a boss push and
 * breaks every dash block in the level. The screen then fades to white and the player goes to room
 * "c07r03". The event entity only hands the cutscene to the shared AddCutscene helper, so it plays
 * at most once per room in a session. The main coroutine runs one dialog and passes
 * BadelineAppears and BaddyDestroysBlock as its trigger routines. invBefore carries the player's
 * invincibility assist between the landing step and OnEnd, so whichever runs can restore it.
 */
using Celeste.Mod.Entities;

namespace Celeste.Mod.BrisaniaDSides{
    using System.Collections.Generic;
    using Monocle;
    using Celeste.Mod.ZalrotraHelper;
    using Microsoft.Xna.Framework;
    using System.Collections;
    [CustomEvent("BrisaniaDSides/BadelineBlocksChainEvent")]
    class BadelineBlocksChainEvent : Entity
    {
        /// <summary>
        /// Base name of the session flag; AddCutscene and OnEnd append the current room name to it.
        /// </summary>
        public const string CutsceneFlag = "BadelineBlocksChainCutsceneFlag";
        public BadelineBlocksChainEvent()
        {
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            BrisaniaDSides.AddCutscene(scene as Level, new BadelineBlocksChainCutscene(fadeInOnSkip: true, endingChapterAfter: false), CutsceneFlag);
        }
    }
    public class BadelineBlocksChainCutscene : CutsceneEntity{
        public Player player;
        private BadelineBoss badeline;
        private float fade = 0;
        /// <summary>
        /// Stays null until BadelineAppears saves the setting, which lets OnEnd tell whether there
        /// is anything to restore after a skip.
        /// </summary>
        private bool? invBefore;
        public BadelineBlocksChainCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
            // A very negative depth draws this entity in front of most others, so the white
            // rectangle in Render covers the scene.
            this.Depth = -1000000;
        }

        public override void OnBegin(Level level)
        {
            player = level.Tracker.GetEntity<Player>();
            BrisaniaDSides.CutsceneDummify(player);
            player.DummyAutoAnimate = false;
            player.DummyGravity = false;
            // Zeroes the non-public varJumpTimer field through reflection, so a jump still in
            // progress does not keep acting on the frozen player.
            var varJumpTimer = BrisaniaDSides.getField(player, "varJumpTimer");
            varJumpTimer.SetValue(player, 0f);
            Add(new Coroutine(Cutscene(level), true));
        }
        private IEnumerator Cutscene(Level level)
        {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            Engine.TimeRate = 1;
            yield return 1f;

            yield return Textbox.Say("brisania_dsides_badeline_blocks_chain_event", BadelineAppears, BaddyDestroysBlock);

            EndCutscene(level, true);
        }
        public IEnumerator BadelineAppears()
        {
            Level level = SceneAs<Level>();
            yield return level.ZoomTo(new Vector2(150, 85), 3f, 2f);
            yield return 1.5f;

            Audio.Play("event:/char/badeline/boss_hug", Position);
            // The boss is placed 8 pixels to the player's right, with an empty node array.
            badeline = new BadelineBoss(player.Position + (Vector2.UnitX * 8), new Vector2[0],0);
            level.Add(badeline);
            level.ResetZoom();
            // Invincibility is forced on only during the launch and fall. The player's own setting
            // is restored once they land, or in OnEnd when the cutscene is skipped before that.
            invBefore = SaveData.Instance.Assists.Invincible;
            SaveData.Instance.Assists.Invincible = true;

            player.DummyAutoAnimate = true;
            player.DummyGravity = true;
            player.StateMachine.Locked = false;
            // The state machine has to be unlocked just before this, or the launch could not
            // change the player's state; -1 is passed as the launch direction.
            player.FinalBossPushLaunch(-1);
            yield return 1f;
            // Relocking keeps the launch from handing control back.
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;

            // Checked once per frame until the player lands, holding them facing right during the
            // fall; only after landing is the saved assist value put back.
            while (!player.OnGround(1)) {
                player.Facing = Facings.Right;
                yield return null;
            }
            SaveData.Instance.Assists.Invincible = invBefore.Value;
        }
        public IEnumerator BaddyDestroysBlock()
        {
            // Each block breaks from the cutscene's own position, with the direction running from
            // the block toward that position.
            List<DashBlock> blocks = BrisaniaDSides.entitiesOfType<DashBlock>(SceneAs<Level>());
            blocks.ForEach(x => x.Break(Position, Position - x.Position, true, false));
            // The 3 second wait below counts scaled time, so at a rate of 0.2 it lasts about 15
            // real seconds.
            Engine.TimeRate = .2f;
            Add(new Coroutine(DoFadeToWhite(), true));
            yield return 3f;
            Engine.TimeRate = 1;
        }
        public IEnumerator DoFadeToWhite()
        {
            // ZoomBack runs as its own coroutine so the fade proceeds alongside it. fade rises by
            // 2 × DeltaTime per frame, so it reaches 1 after half a second of game time, about 2.5
            // real seconds at rate 0.2.
            Add(new Coroutine(Level.ZoomBack(8f), true));
            while(fade < 1)
            {
                fade = Calc.Approach(fade, 1f, Engine.DeltaTime * 2f);
                yield return null;
            }
            yield break;

        }
        public override void Render() {
            if (fade > 0) {
                // The rectangle starts one pixel before the camera and is 322×182, so it covers a
                // 320×180 view with a pixel to spare on each side.
                Draw.Rect(Level.Camera.X - 1f, Level.Camera.Y - 1f, 322f, 182f, Color.White * fade);
            }
        }
        public override void OnEnd(Level level)
        {
            // Runs whether the cutscene finished or was skipped, so the player always leaves with
            // one dash.
            level.Session.Inventory.Dashes = 1;
            if (invBefore.HasValue) SaveData.Instance.Assists.Invincible = invBefore.Value;
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            // Truncates the position to whole pixels after the dummy movement.
            player.X = (int) player.X;
            player.Y = (int) player.Y;
            level.Camera.Position = player.CameraTarget;   
            Engine.TimeRate = 1f;
            BrisaniaDSides.SetLevelFlag(level, BadelineBlocksChainEvent.CutsceneFlag);
            // The room change is deferred to the end of the frame, so it does not happen while the
            // level is still updating entities.
            this.Level.OnEndOfFrame += delegate {
                SceneAs<Level>().TeleportTo(player, "c07r03", Player.IntroTypes.Fall, Vector2.Zero);
            };
        }
        
    }

    
}
