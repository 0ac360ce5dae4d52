/*
 * Runs a timed glitch burst. Invoke starts a coroutine that picks a length, rumble and sound from
 * the Duration value, then hands off to the static GlitchRoutine, which can also be called
 * directly. GlitchRoutine forces the backdrops tagged badeline_glitch visible. It then either
 * drives the Glitch post-effect or, with flashes disabled, fades those backdrops in and out.
 * Unless stayOn is set, it hides them at the end. The running flag lets Removed undo a burst that
 * was cut short.
 */
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.BrisaniaDSides
{
    public class GlitchEffect : Entity
    {
        public enum Duration
        {
            Short,
            Medium,
            Long
        }
        public Duration duration;
        public bool stayOn;

        public bool running;

        public GlitchEffect(Duration duration, bool stayOn)
        {
            this.duration = duration;
            this.stayOn = stayOn;
        }

        public void Invoke()
        {
            Add(new Coroutine(InternalGlitchRoutine()));
        }

        private IEnumerator InternalGlitchRoutine()
        {
            running = true;
            // Persistent while running so a room change does not drop the entity mid-burst; the
            // tag is cleared afterwards.
            Tag = Tags.Persistent;
            float realDurationLength;
            if (duration == Duration.Short)
            {
                realDurationLength = 0.2f;
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                Audio.Play("event:/new_content/game/10_farewell/glitch_short");
            }
            else if (duration == Duration.Medium)
            {
                realDurationLength = 0.5f;
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
                Audio.Play("event:/new_content/game/10_farewell/glitch_medium");
            }
            else
            {
                realDurationLength = 1.25f;
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Long);
                Audio.Play("event:/new_content/game/10_farewell/glitch_long");
            }
            yield return GlitchRoutine(realDurationLength, stayOn);
            Tag = 0;
            running = false;
        }
        private static void Toggle(bool on)
        {
            Level level = Engine.Scene as Level;
            foreach (Backdrop item in level.Background.GetEach<Backdrop>("badeline_glitch"))
            {
                item.ForceVisible = on;
            }
            foreach (Backdrop item in level.Foreground.GetEach<Backdrop>("badeline_glitch"))
            {
                item.ForceVisible = on;
            }
        }

        private static void Fade(float alpha, bool max = false)
        {
            Level level = Engine.Scene as Level;
            foreach (Backdrop item in level.Background.GetEach<Backdrop>("badeline_glitch"))
            {
                item.FadeAlphaMultiplier = max ? Math.Max(item.FadeAlphaMultiplier, alpha) : alpha;
            }
            foreach (Backdrop item in level.Foreground.GetEach<Backdrop>("badeline_glitch"))
            {
                item.FadeAlphaMultiplier = max ? Math.Max(item.FadeAlphaMultiplier, alpha) : alpha;
            }
        }
        public static IEnumerator GlitchRoutine(float duration, bool stayOn)
        {
            Toggle(on: true);
            if (Settings.Instance.DisableFlashes)
            {
                // p rises by DeltaTime/0.1 each frame, so the fade-in lasts about 0.1 s. max keeps
                // any backdrop that is already brighter from being dimmed.
                for (float p = 0f; p < 1f; p += Engine.DeltaTime / 0.1f)
                {
                    Fade(p, max: true);
                    yield return null;
                }
                Fade(1f);
                yield return duration;
                if (!stayOn)
                {
                    for (float p = 0f; p < 1f; p += Engine.DeltaTime / 0.1f)
                    {
                        Fade(1f - p);
                        yield return null;
                    }
                    // After the fade-out the multiplier goes back to 1, leaving the backdrops
                    // hidden only by the Toggle(false) below.
                    Fade(1f);
                }
            }
            else if (duration > 0.4f)
            {
                Glitch.Value = 0.3f;
                yield return 0.2f;
                Glitch.Value = 0f;
                // Two 0.2 s pulses bracket a quiet middle: Medium (0.5 s) gives 0.2 + 0.1 + 0.2,
                // and Long (1.25 s) gives 0.2 + 0.85 + 0.2. With stayOn the second pulse is
                // skipped, but its 0.2 s wait still runs.
                yield return duration - 0.4f;
                if (!stayOn)
                {
                    Glitch.Value = 0.3f;
                }
                yield return 0.2f;
                Glitch.Value = 0f;
            }
            else
            {
                // Short (0.2 s) does not exceed 0.4, so it is one continuous pulse.
                Glitch.Value = 0.3f;
                yield return duration;
                Glitch.Value = 0f;
            }
            if (!stayOn)
            {
                Toggle(on: false);
            }
        }

        public override void Removed(Scene scene)
        {
            // If the entity is removed mid-burst, the post-effect and backdrop alpha are reset
            // here, because the coroutine will not reach its own cleanup.
            if (running)
            {
                Glitch.Value = 0f;
                Fade(1f);
                if (!stayOn)
                {
                    Toggle(on: false);
                }
            }
            base.Removed(scene);
        }
    }
}
