namespace Celeste.Mod.BrisaniaDSides;

using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

public class SummitSecretBoost : CutsceneEntity
{
	private bool spin = true;
	private Vector2 initialPosition = Vector2.Zero;

	public SummitSecretBoost(bool fadeInOnSkip = true, bool endingChapterAfter = false)
		: base(fadeInOnSkip, endingChapterAfter)
	{
	}

	public override void OnBegin(Level level)
	{
		Player player = level.Tracker.GetEntity<Player>();
		initialPosition = player.Position;
		Add(new Coroutine(Cutscene(level)));
	}

	private IEnumerator Cutscene(Level level)
	{
		Player player = Level.Tracker.GetEntity<Player>();

		player.StateMachine.Locked = true;
		player.ForceCameraUpdate = true;

		Add(new Coroutine(LockMaddyHeight(player)));

		yield return Textbox.Say("zalrotra_dsides_summit_secret_boost", ZoomIn, ResetZoom, UnlockMaddyHeight);
		EndCutscene(level);
	}

	public IEnumerator LockMaddyHeight(Player p)
	{
		while (spin)
		{
			// Resetting position every frame holds the player at the spot recorded in OnBegin
			// until the dialogue frees them.
			p.Position = initialPosition;
			yield return null;
		}
		yield return 0;
	}
	public IEnumerator UnlockMaddyHeight()
	{
		// Ending the spin lets the player move again before the dialogue closes; OnEnd also clears
		// it so the pin loop stops after a skip.
		spin = false;
		// Returning null gives the textbox no coroutine to wait on, so the dialogue carries on at
		// once.
		return null;
	}

	public IEnumerator ZoomIn()
	{
		Player entity = Level.Tracker.GetEntity<Player>();
		// Zoom target is the player's screen position nudged 3 pixels up, at 2x zoom over half a
		// second.
		yield return Level.ZoomTo(entity.Position - Level.Camera.Position + new Vector2(0, -3f), 2f, 0.5f);
	}

	public IEnumerator ResetZoom()
	{
		yield return Level.ZoomBack(1.2f);
	}

	public override void OnEnd(Level level)
	{
		Player entity = level.Tracker.GetEntity<Player>();
		spin = false;
		entity.StateMachine.Locked = false;
		entity.ForceCameraUpdate = false;
		if (WasSkipped)
		{
			// A skip jumps past the zoom-back, so the camera snaps to its target.
			level.Camera.Position = entity.CameraTarget;
		}
	}
}
