/*
 * Plays a short Badeline cutscene. The event entity hands the cutscene and its flag to
 * BrisaniaDSides.AddCutscene. The cutscene puts the player in dummy mode, places a BadelineDummy
 * near the room's lower left and walks the player toward her before the dialogue. When it ends,
 * Badeline vanishes with a rumble, a BadelineBoost takes her place, and the flag is set.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Celeste;
using Celeste.Mod.ZalrotraHelper;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/ReconciliationEvent")]
    class ReconciliationCutsceneEvent : Entity
    {
        public ReconciliationCutsceneEvent() { }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            // The flag is passed along with the cutscene, so the helper can decide from it whether
            // to run.
            BrisaniaDSides.AddCutscene(scene as Level, new ReconciliationCutscene(), ReconciliationCutscene.CutsceneFlag);
        }
    }
    public class ReconciliationCutscene : CutsceneEntity
    {
        private BadelineDummy dummy;
        private Vector2 badelineBasePosition;
        public const string CutsceneFlag = "ReconciliationCutsceneFlag";
        public BadelineBoost booster = null;
        public ReconciliationCutscene(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) {}
        public override void OnBegin(Level level)
        {
            BrisaniaDSides.CutsceneDummify(level.Tracker.GetEntity<Player>());
            // Badeline waits where the orb appears when the cutscene ends.
            badelineBasePosition = new Vector2(level.Bounds.Left + 280, level.Bounds.Bottom - 100);
            level.Add(dummy = new BadelineDummy(badelineBasePosition));
            Add(new Coroutine(Routine(level), true));
        }
        private IEnumerator Routine(Level level)
        {
            Player p = level.Tracker.GetEntity<Player>();
            // Walks the player to 232 pixels from the left edge, 48 pixels short of Badeline at
            // 280.
            yield return p.DummyWalkTo(level.Bounds.Left + 112 + 120, false, 1f, false);
            yield return Textbox.Say("brisania_dsides_finale_reconciliation");
            EndCutscene(level, true);
        }
        public override void OnEnd(Level level)
        {
            Player player = level.Tracker.GetEntity<Player>();
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            dummy.Vanish();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            level.Remove(dummy);
            // Adds the boost only if one has not already been created, which keeps it to a single
            // orb even if OnEnd runs more than once.
            if (booster == null)
            {
                // Spawns at the same offsets as badelineBasePosition, so the orb replaces the
                // dummy where it stood.
                level.Add(booster = FinaleRememberedCutscene.CreateBadelineBoost(new Vector2(level.Bounds.Left + 280, level.Bounds.Bottom - 100)));
            }
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.Camera.Position = player.CameraTarget;
            BrisaniaDSides.SetLevelFlag(level, CutsceneFlag);
        }
    }
}
