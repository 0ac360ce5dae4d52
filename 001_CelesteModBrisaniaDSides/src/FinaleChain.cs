/*
 * A hanging chain that breaks after two dashes. Each dash records which link was hit and restarts
 * a timer; Update advances the timer and Render turns it into a sideways wave spreading out from
 * that link. The second dash plays a heavier sound and adds a nested cutscene. That cutscene slows
 * time, zooms out, fades to white, collects a carried golden strawberry, and teleports the player
 * to one of two rooms depending on it.
 */
using Monocle;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Celeste.Mod.ZalrotraHelper;
using Celeste.Mod.Helpers;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEntity("BrisaniaDSides/FinaleChain")]
    public class FinaleChain : Solid
    {
        public static MTexture linkTexture = GFX.Game["decals/zalrotra/chain_link"];
        public static int chainHeight => (int)linkImage.Height;
        public static Image linkImage = new Image(linkTexture);
        public float kinkTime = 0.0f;
        public int linkHitIndex = -1;
        private FMOD.Studio.EventInstance hit1sfx;
        public int linkCount = 0;
        public int hitsRemaining = 2;
        public FinaleChain(Vector2 position, int height) : base(position, linkImage.Width, height, false)
        {
            // Integer division, so any height past a whole number of links gets no link drawn: 60
            // px with 8 px links gives 7 links.
            linkCount = height / chainHeight;
            OnDashCollide = OnDashed;
            Depth = 1000;
        }

        public FinaleChain(EntityData data, Vector2 offset) : this(data.Position + offset, data.Height)
        {
        }

        public override void Update()
        {
            base.Update();
            // kinkTime only counts after a hit; until then it stays 0 and Render draws every link
            // unmoved.
            if (linkHitIndex != -1)
            {
                kinkTime += Engine.DeltaTime;
            }
        }

        public override void Render()
        {
            base.Render();
            float bounceDecay = 0.90f;
            float waveTime = 0.5f;
            float kinkDecay = 0.6f;
            float waveDelay = 0.05f;
            for (int i = 0; i < linkCount; i++)
            {
                // Each link lags by 0.05 s and swings 10% less per link of distance. At kinkTime
                // 0.3, a link two away has waited 0.2 s. Its offset is width × 0.81 × sin(0.4π) ≈
                // 0.95 × 0.6^0.3 ≈ 0.86, about 0.66 link widths.
                float hitDiff = Math.Abs(i - linkHitIndex);
                float displacementMax = linkImage.Width * (float)Math.Pow(bounceDecay, hitDiff);
                float linkKinkTime = Math.Max(kinkTime - waveDelay * hitDiff, 0);
                float displacement = kinkTime == 0 ? 0 : (float)Math.Sin(linkKinkTime * (Math.PI / waveTime)) * displacementMax;
                float displacementDecay = (float)(displacement * Math.Pow(kinkDecay, kinkTime));
                linkTexture.Draw(Position + i * (Vector2.UnitY * chainHeight) + Vector2.UnitX * displacementDecay);
            }
        }

        private DashCollisionResults OnDashed(Player player, Vector2 direction)
        {
            // The cast truncates, so a player 20 px below the chain's top with 8 px links hits
            // index 2.
            linkHitIndex = (int)((player.Position.Y - Position.Y) / chainHeight);
            kinkTime = 0f;
            // First dash: 2 → 1 and the light hit sound. Second dash: 1 → 0, the light sound is
            // cut off and the chain breaks. The value is clamped at 0.
            hitsRemaining = Math.Max(hitsRemaining - 1, 0);
            if (hitsRemaining > 0)
            {
                hit1sfx = Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_1");
            }
            if (hitsRemaining == 0)
            {
                if (hit1sfx != null)
                {
                    Audio.Stop(hit1sfx);
                }
                Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_2");
                Break();
            }
            return DashCollisionResults.NormalCollision;
        }
        public void Break()
        {
            SceneAs<Level>().Add(new FinaleChainBreakTransition());
        }
        public class FinaleChainBreakTransition : CutsceneEntity
        {
            /// <summary>
            /// Static, so it is shared by every instance. DoFadeToWhite sets it to 0 on start, and
            /// Cutscene zeroes it before ending so the white cover stops drawing.
            /// </summary>
            static float fade;
            bool golden = false;
            public FinaleChainBreakTransition(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
            {
                Depth = -1000000;
            }

            public override void OnBegin(Level level)
            {
                Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
                BrisaniaDSides.CutsceneDummify(player);
                level.PauseLock = true;
                // Only the first golden strawberry found that is following a leader counts.
                // Collecting it marks the run golden and sets the save flag before the teleport.
                foreach (Strawberry entity in level.Entities.FindAll<Strawberry>())
                {
                    if (entity.Golden && entity.Follower.Leader != null)
                    {
                        golden = true;
                        BrisaniaDSides.DSidesSaveData.FinaleGoldenFlag = true;
                        entity.OnCollect();
                        break;
                    }
                }
                Add(new Coroutine(Cutscene(level)));
            }

            private IEnumerator Cutscene(Level level)
            {
                Player player = level.Tracker.GetEntity<Player>();
                player.StateMachine.Locked = true;
                player.ForceCameraUpdate = true;
                Engine.TimeRate = 1f;
                Add(new Coroutine(DoFadeToWhite()));
                // Time runs at a fifth of normal speed. Engine.DeltaTime is scaled by TimeRate, so
                // the 0.5 s fade to white takes about 2.5 s of real time.
                Engine.TimeRate = 0.2f;
                while (fade < 1f)
                {
                    yield return null;
                }
                // Waits 2 × 0.2 = 0.4 s of scaled time, about 2 s of real time at this rate.
                yield return 2f * Engine.TimeRate;
                fade = 0f;
                EndCutscene(Engine.Scene as Level);
            }

            public IEnumerator DoFadeToWhite()
            {
                fade = 0f;
                Add(new Coroutine(Level.ZoomBack(8f)));
                while (fade < 1f)
                {
                    fade = Calc.Approach(fade, 1f, Engine.DeltaTime * 2f);
                    yield return null;
                }
                yield break;
            }

            public override void Render()
            {
                if (fade > 0.0f)
                {
                    Draw.Rect(Level.Camera.X - 1f, Level.Camera.Y - 1f, 322f, 182f, Color.White * fade);
                }
            }

            public override void OnEnd(Level level)
            {
                Player player = SceneAs<Level>().Tracker.GetEntity<Player>();
                player.StateMachine.Locked = false;
                player.ForceCameraUpdate = false;
                level.PauseLock = false;
                Engine.TimeRate = 1f;
                // Restores the player and normal time, then sends the player with no intro to room
                // gold00 if a golden was collected, otherwise to end00.
                ZalrotraHelper.ZalrotraHelper.Teleport(level, player, golden ? "gold00" : "end00", intoType: Player.IntroTypes.None);
            }
        }
    }
}
