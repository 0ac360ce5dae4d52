// Stand-in for the game's player (namespace Celeste): plain physics (gravity, solids, the room's
// edges), dashes against solids, triggers, and the dummy walk and launch the cutscenes call.
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Player : Entity
    {
        public const int StNormal = 0, StDash = 2, StDummy = 11;
        private const int StLaunched = 100;

        public enum IntroTypes
        {
            None,
            Respawn,
            Fall
        }

        public Vector2 Speed, LiftSpeed;
        public StateMachine StateMachine = new StateMachine();
        public bool AutoJump, DummyAutoAnimate = true, DummyGravity = true, ForceCameraUpdate;
        public float AutoJumpTimer;
        public Facings Facing = Facings.Right;
        public int Dashes = 1;
        public Sprite Sprite = GFX.SpriteBank.Create("player");
        public Leader Leader = new Leader();
        private Vector2 movementCounter;
        // Both are reached by the mods through reflection.
        private float varJumpTimer;
        private Level level;

        // Position is the bottom centre of an 8x11 hitbox.
        public Player(Vector2 position) : base(position)
        {
            Collider = new Hitbox(8f, 11f, -4f, -11f);
            Tag = Tags.Persistent;
            Add(Sprite);
            Add(Leader);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = scene as Level;
        }

        // A 320x180 view centred on the player, kept inside the room.
        public Vector2 CameraTarget => new Vector2(
            MathHelper.Clamp(X - 160f, level.Bounds.Left, level.Bounds.Right - 320f),
            MathHelper.Clamp(Y - 90f, level.Bounds.Top, level.Bounds.Bottom - 180f));

        public bool OnGround(int checkDistance = 1) =>
            Bottom + checkDistance > level.Bounds.Bottom || CollideCheck<Solid>(Position + Vector2.UnitY * checkDistance);

        public override void Update()
        {
            base.Update();
            int state = StateMachine.State;
            bool onGround = OnGround();
            if (onGround && state != StDash)
                Dashes = Math.Max(Dashes, level.Session.Inventory.Dashes);
            bool floating = state == StDash || (state == StDummy && !DummyGravity) || (onGround && Speed.Y >= 0f);
            if (!floating)
                Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
            if (!Move(Vector2.UnitX * Speed.X * Engine.DeltaTime))
                Speed.X = 0f;
            if (!Move(Vector2.UnitY * Speed.Y * Engine.DeltaTime))
                Speed.Y = 0f;
            foreach (Trigger trigger in Scene.Entities.FindAll<Trigger>())
            {
                if (trigger.Collidable && CollideCheck(trigger))
                {
                    if (!trigger.PlayerIsInside)
                        trigger.OnEnter(this);
                    trigger.OnStay(this);
                }
                else if (trigger.PlayerIsInside)
                    trigger.OnLeave(this);
            }
        }

        // Moves in whole pixels, keeping the fraction for later; false where a Solid or the room's
        // edge stops it. A dash that meets a Solid calls its OnDashCollide with the direction.
        private bool Move(Vector2 amount)
        {
            movementCounter += amount;
            Vector2 whole = new Vector2(MathF.Round(movementCounter.X), MathF.Round(movementCounter.Y));
            movementCounter -= whole;
            while (whole != Vector2.Zero)
            {
                Vector2 step = new Vector2(Math.Sign(whole.X), Math.Sign(whole.Y));
                Position += step;
                Solid solid = CollideFirst<Solid>();
                if (solid != null || Left < level.Bounds.Left || Right > level.Bounds.Right || Top < level.Bounds.Top || Bottom > level.Bounds.Bottom)
                {
                    Position -= step;
                    if (solid != null && StateMachine.State == StDash && solid.OnDashCollide != null)
                        solid.OnDashCollide(this, step);
                    return false;
                }
                whole -= step;
            }
            return true;
        }

        // Walks at 64 px/s (times the multiplier) in the dummy state; the flags are taken and ignored.
        public IEnumerator DummyWalkTo(float x, bool flag = false, float speedMultiplier = 1f, bool flag2 = false)
        {
            StateMachine.State = StDummy;
            Engine.Commands.Log($"player walks to x {x - level.Bounds.Left}");
            if (x != X)
                Facing = x > X ? Facings.Right : Facings.Left;
            while (Math.Abs(x - X) > 0.5f && Move(Vector2.UnitX * (Calc.Approach(X, x, 64f * speedMultiplier * Engine.DeltaTime) - X)))
                yield return null;
        }

        // Launches the player away in the given direction and up.
        public void FinalBossPushLaunch(int dir)
        {
            StateMachine.State = StLaunched;
            Speed = new Vector2(dir * 280f, -220f);
        }
    }
}
