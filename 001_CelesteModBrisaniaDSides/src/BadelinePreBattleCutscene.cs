/*
 * A map event that queues a cutscene, at most once per room in a session. The player walks forward
 * and Badeline speaks through a series of glitch effects and camera zooms. A BadelineBoss then
 * takes the place of her dummy, and the player is sent to room "c12r01". The nested Cutscene class
 * keeps the dummy, the boss and the dummy's start position in fields, so the dialog's trigger
 * routines can pass entities to one another. BadelineBecomesMonster uses the boss created in
 * BadelineTeleports, so the dialog must run that trigger first.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;
using System.Collections;
using Monocle;
using Microsoft.Xna.Framework;
namespace Celeste.Mod.BrisaniaDSides{

    
    [CustomEvent("BrisaniaDSides/BadelinePreBattle")]
    class BadelinePreBattleCutscene : Entity {
        public const string CutsceneFlag = "BrisaniaDSidesBadelinePreBattle";
        public BadelinePreBattleCutscene()
        {
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            BrisaniaDSides.AddCutscene(scene as Level, new Cutscene(), CutsceneFlag);
        }
        class Cutscene : CutsceneEntity {
            private GlitchEffect glitcher;
            BadelineDummy dummy;
            Vector2 badelineBasePosition;
            BadelineBoss badeline;
            public override void OnBegin(Level level)
            {
                BrisaniaDSides.CutsceneDummify(level.Tracker.GetEntity<Player>());
                // Badeline waits ahead of the spot the player walks to; the boss later takes her place.
                badelineBasePosition = new Vector2(level.Bounds.Left + 160, level.Bounds.Bottom - 40);
                level.Add(dummy = new BadelineDummy(badelineBasePosition));
                Add(new Coroutine(Routine(level), true));
            }
            private IEnumerator Routine(Level level)
            {
                
                Player p = level.Tracker.GetEntity<Player>();
                // Walks to 112 pixels from the room's left edge, 48 pixels short of Badeline's
                // spot at 160.
                yield return p.DummyWalkTo(level.Bounds.Left + 112, false, 1f, false);
                yield return Textbox.Say("brisania_dsides_badeline_gives_up", BadelineBecomesGlitched, GenericGlitch, BadelineTeleports, BadelineBecomesMonster);

                EndCutscene(level, true);
            }
            private IEnumerator BadelineBecomesGlitched()
            {
                // Each step stores a new GlitchEffect in glitcher, and the field keeps only the
                // latest. The zoom grows by 0.06 here and again in GenericGlitch.
                SceneAs<Level>().Add(this.glitcher = new GlitchEffect(GlitchEffect.Duration.Medium, false));
                this.glitcher.Invoke();
                SceneAs<Level>().ZoomFocusPoint = new Vector2(148,150);
                SceneAs<Level>().Zoom += 0.06f;
                yield return 1f;

                yield break;
            }
            private IEnumerator GenericGlitch()
            {
                SceneAs<Level>().Add(this.glitcher = new GlitchEffect(GlitchEffect.Duration.Short, false));
                this.glitcher.Invoke();
                SceneAs<Level>().Zoom += 0.06f;
                yield return .2f;

                yield break;
            }

            private IEnumerator BadelineTeleports()
            {
                SceneAs<Level>().Add(this.glitcher = new GlitchEffect(GlitchEffect.Duration.Medium, true));
                this.glitcher.Invoke();
                Level level = SceneAs<Level>();
                Player player = level.Tracker.GetEntity<Player>();
                // The boss appears 12 pixels right of and 6 pixels above the player. The dummy is
                // removed in the same step, so only one Badeline is ever visible.
                badeline = new BadelineBoss(player.Position + new Vector2(12,-6), new Vector2[0], 1);
                level.Add(badeline);
                level.Remove(dummy);
                yield return SceneAs<Level>().ZoomTo(new Vector2(119, 122), 2.5f, .5f);
                yield return null;

                yield break;

            }
            private IEnumerator BadelineBecomesMonster()
            {
                // Moves the boss back to the dummy's original spot, computed in OnBegin.
                badeline.Position = badelineBasePosition;
                SceneAs<Level>().Add(this.glitcher = new GlitchEffect(GlitchEffect.Duration.Short, true));
                this.glitcher.Invoke();
                yield return SceneAs<Level>().ZoomBack(.2f);
                yield return null;
            }
            public override void OnEnd(Level level)
            {
                
                // Releases the player and sets the same room-suffixed flag that AddCutscene
                // already set when the cutscene was queued.
                BrisaniaDSides.CutsceneCleanup(level, level.Tracker.GetEntity<Player>(), BadelinePreBattleCutscene.CutsceneFlag);
                level.Add(this.glitcher = new GlitchEffect(GlitchEffect.Duration.Long, true));
                this.glitcher.Invoke();

                // The teleport follows straight after the long glitch is added, whether the
                // cutscene finished or was skipped.
                ZalrotraHelper.ZalrotraHelper.Teleport(level, level.Tracker.GetEntity<Player>(), "c12r01", Vector2.Zero, true, Player.IntroTypes.None, false, "");
            }
            
            public Cutscene() : base(true, false){
            }
        }
        
    }
}
