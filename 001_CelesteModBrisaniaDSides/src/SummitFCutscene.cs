/*
 * Plays a summit cutscene once per level flag. The event entity adds the cutscene only while the
 * flag is unset, then sets the flag. The cutscene locks the player and runs a dialogue whose two
 * triggers first walk the player to the room's horizontal centre and then spawn a secret
 * BoostRefill. OnEnd frees the player and spawns the refill if the dialogue never reached that
 * trigger.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/SummitFCutscene")]
    public class SummitFEvent : Entity
    {
        public SummitFEvent() { }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level level = scene as Level;
            if (!BrisaniaDSides.CheckLevelFlag(level, SummitFCutscene.CutsceneFlag))
            {
                SummitFCutscene summitFCutscene = new SummitFCutscene();
                level.Add(summitFCutscene);
                // The flag is set as soon as the cutscene is added, so a later Added while the
                // flag is set adds nothing.
                BrisaniaDSides.SetLevelFlag(level, SummitFCutscene.CutsceneFlag);
            }
        }
    }
    public class SummitFCutscene : CutsceneEntity
    {
        public Player player;
        public const string CutsceneFlag = "SummitFChainCutsceneFlag";
        private BoostRefill boostRefill;
        public SummitFCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
            // A very low depth keeps the cutscene entity in front of the rest of the scene.
            base.Depth = -1000000;
        }
        public override void OnBegin(Level level)
        {
            player = level.Tracker.GetEntity<Player>();
            player.StateMachine.State = Player.StDummy;
            Add(new Coroutine(Cutscene(level), true));
        }
        private IEnumerator Cutscene(Level level)
        {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            yield return 0.2f;
            // The lambdas are the dialogue triggers, numbered in order: the first walks to the
            // centre, the second spawns the refill.
            yield return Textbox.Say("brisania_dsides_summit_start_f_event", () => WalkToCenter(), () => SpawnBoostRefillRoutine());
            EndCutscene(level);
        }
        public IEnumerator WalkToCenter()
        {
            Level level = SceneAs<Level>();
            yield return player.DummyWalkTo(level.Bounds.Center.X);
            yield return 0.1f;
        }
        public IEnumerator SpawnBoostRefillRoutine()
        {
            SpawnBoostRefill();
            yield return 0.1f;
        }
        public void SpawnBoostRefill()
        {
            Level level = SceneAs<Level>();
            Vector2 position;
            position.X = level.Bounds.Center.X;
            position.Y = level.Bounds.Bottom - 120;
            boostRefill = new BoostRefill(BoostRefill.BoostType.Secret, position);
            // The Global tag keeps the refill in the scene across room transitions.
            boostRefill.Tag = Tags.Global;
            if (boostRefill != null && level != null)
            {
                level.Add(boostRefill);
                Audio.Play("event:/game/general/diamond_return", boostRefill.Position);
            }
        }
        public override void OnEnd(Level level)
        {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            // If the cutscene was skipped before the second trigger, the refill is spawned here,
            // so the player gets it either way.
            if (boostRefill == null)
            {
                SpawnBoostRefill();
            }
            level.Camera.Position = player.CameraTarget;
            BrisaniaDSides.SetLevelFlag(level, SummitFCutscene.CutsceneFlag);
        }
    }
}
