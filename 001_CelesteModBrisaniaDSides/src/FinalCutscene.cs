/*
 * Runs the chapter's closing scene. When the map event entity is added to a level, it adds a
 * FinalCutscene. The cutscene places Theo next to the dummified player and runs the waking-up
 * dialog while a black cover fades out, then completes the area. Unfade writes fade and Render
 * reads it, so the screen stays black until the dialog reaches the Unfade trigger.
 */
using Celeste.Mod.Entities;
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using IL.Celeste;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/FinalCutsceneEvent")]
    public class FinalCutsceneEvent : Entity
    {
        public FinalCutsceneEvent() : base()
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            scene.Add(new FinalCutscene());
        }
    }

    public class FinalCutscene : CutsceneEntity
    {
        NPC theo;

        /// <summary>
        /// Starts at 1 so the black cover hides everything from the first frame.
        /// </summary>
        float fade = 1f;
        public FinalCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
            Depth = -1000000;
        }

        public override void OnBegin(Level level)
        {
            Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
            BrisaniaDSides.CutsceneDummify(player);
            theo = new NPC(new Vector2(level.Bounds.Left + 202, level.Bounds.Top + 160));
            theo.Add(theo.Sprite = GFX.SpriteBank.Create("theo"));
            theo.IdleAnim = "idle";
            theo.MoveAnim = "walk";
            theo.Maxspeed = 48f;
            theo.MoveY = false;
            theo.Sprite.Play("wakeup");
            level.Add(theo);
            Add(new Coroutine(Cutscene(level)));
        }

        private IEnumerator Cutscene(Level level)
        {
            Player player = level.Tracker.GetEntity<Player>();
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = false;
            player.Sprite.Play("halfWakeUp");
            // Unfade is passed to the dialog as its trigger, so the fade-out begins at the
            // matching point in the text rather than before it.
            yield return Textbox.Say("brisania_dsides_waking_up", Unfade);
            EndCutscene(Engine.Scene as Level);
        }
        public IEnumerator Unfade()
        {
            while (fade > 0f)
            {
                // Moves 2 units per second toward 0, so clearing the cover from full black takes
                // 0.5 s.
                fade = Calc.Approach(fade, 0f, Engine.DeltaTime * 2f);

                yield return null;
            }
        }

        public override void Render()
        {
            if (fade > 0.0f)
            {
                // A 322 by 182 rectangle that starts 1 px above and left of the camera covers the
                // 320 by 180 view with one pixel of margin on each side.
                Draw.Rect(Level.Camera.X - 1f, Level.Camera.Y - 1f, 322f, 182f, Color.Black * fade);
            }
        }

        public override void OnEnd(Level level)
        {
            level.RegisterAreaComplete();
            level.CompleteArea(true, false);
            RemoveSelf();
        }
    }
}
