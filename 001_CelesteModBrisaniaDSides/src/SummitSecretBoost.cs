/*
 * Plays a summit dialogue cutscene that holds the player still. The event entity reads the level
 * out of the player's private level field and adds the cutscene. OnBegin records the player's
 * position, and a parallel coroutine keeps resetting the player to it each frame while spin is
 * true. Dialogue triggers zoom the camera in on the player, zoom it back out, and clear spin.
 * OnEnd also clears spin so the pinning stops even on a skip.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using FMOD.Studio;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/SummitDEndSceneEvent")]
    class SummitSecretBoostEvent : Entity
    {
        public SummitSecretBoostEvent(EventTrigger trigger, Player player, string eventID)
        {
            // The level comes from the player's private level field, read by reflection through
            // BrisaniaDSides.getField.
            Level level = BrisaniaDSides.getField(player, "level").GetValue(player) as Level;
            if (level != null)
            {
                level.Add(new SummitSecretBoost());
            }
        }
    }
    class SummitSecretBoost : CutsceneEntity
    {
        private bool spin = true;
        private Vector2 initialPosition = Vector2.Zero;
        public SummitSecretBoost(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter) { }
        public override void OnBegin(Level level)
        {
            Player p = level.Tracker.GetEntity<Player>();
            initialPosition = p.Position;
            Add(new Coroutine(Cutscene(level), true));
        }
        private IEnumerator Cutscene(Level level)
        {
            Player player = Level.Tracker.GetEntity<Player>();
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            // Runs alongside the dialogue coroutine and pins the player to the position taken in
            // OnBegin until spin is cleared.
            Add(new Coroutine(LockMaddyHeight(player), true));
            yield return Textbox.Say("zalrotra_dsides_summit_secret_boost", ZoomIn, ResetZoom, UnlockMaddyHeight);
            EndCutscene(level);
        }
        public IEnumerator LockMaddyHeight(Player p)
        {
            while (spin)
            {
                p.Position = initialPosition;
                yield return null;
            }
            yield return 0;
        }
        public IEnumerator UnlockMaddyHeight()
        {
            spin = false;
            return null;
        }
        public IEnumerator ZoomIn()
        {
            Player player = Level.Tracker.GetEntity<Player>();
            // Zooms to twice normal over 0.5 seconds. The focus point is the player's screen
            // position raised 3 pixels.
            yield return Level.ZoomTo(player.Position - Level.Camera.Position + new Vector2(0f, -3f), 2f, 0.5f);
        }
        public IEnumerator ResetZoom()
        {
            yield return Level.ZoomBack(1.2f);
        }
        public override void OnEnd(Level level)
        {
            Player player = level.Tracker.GetEntity<Player>();
            spin = false;
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            if (WasSkipped)
            {
                // Only a skip snaps the camera here. In normal play, ResetZoom has already
                // restored the view.
                level.Camera.Position = player.CameraTarget;
            }
        }
    }
}
