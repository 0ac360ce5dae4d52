// Stand-in for the game's entities the mods place, derive from or call (namespace Celeste):
// plain versions doing what the mods rely on, drawing nothing.
using System;
using System.Collections.Generic;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public enum DashCollisionResults
    {
        NormalCollision
    }

    public class Solid : Entity
    {
        public Func<Player, Vector2, DashCollisionResults> OnDashCollide;

        public Solid(Vector2 position, float width, float height, bool safe) : base(position)
        {
            Collider = new Hitbox(width, height);
        }
    }

    public class Trigger : Entity
    {
        public bool PlayerIsInside;

        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Collider = new Hitbox(data.Width, data.Height);
        }

        public virtual void OnEnter(Player player) => PlayerIsInside = true;

        public virtual void OnStay(Player player)
        {
        }

        public virtual void OnLeave(Player player) => PlayerIsInside = false;
    }

    // On its first OnEnter, the loader registered for its event makes the entity and adds it.
    public class EventTrigger : Trigger
    {
        public string Event;
        private bool triggered;

        public EventTrigger(EntityData data, Vector2 offset) : base(data, offset)
        {
            Event = data.Attr("event");
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            if (triggered)
                return;
            triggered = true;
            if (Everest.EventLoaders.TryGetValue(Event, out var loader))
                Scene.Add(loader(this, player, Event));
            else
                Engine.Commands.Log("warning: no event named " + Event);
        }
    }

    // OnBegin runs on being added; EndCutscene calls OnEnd once. The constructor's options are taken and ignored.
    public abstract class CutsceneEntity : Entity
    {
        public Level Level;
        public bool WasSkipped;
        internal bool Ended;

        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false)
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level = scene as Level;
            OnBegin(Level);
        }

        public abstract void OnBegin(Level level);

        public abstract void OnEnd(Level level);

        public void EndCutscene(Level level, bool removeSelf = true)
        {
            if (Ended)
                return;
            Ended = true;
            OnEnd(level);
            if (removeSelf)
                RemoveSelf();
        }
    }

    public class BadelineDummy : Entity
    {
        public Sprite Sprite = GFX.SpriteBank.Create("badeline");
        public float FloatSpeed, FloatAccel;

        public BadelineDummy(Vector2 position) : base(position)
        {
            Add(Sprite);
        }

        public void Vanish()
        {
            Audio.Play("event:/char/badeline/disappear", Position);
            RemoveSelf();
        }
    }

    // Stands at its first node; the callers do not show what the flags mean, so they are ignored.
    public class BadelineBoost : Entity
    {
        public BadelineBoost(Vector2[] nodes, params bool[] flags) : base(nodes[0])
        {
        }
    }

    public class DashBlock : Solid
    {
        /// <summary>
        /// OnDashCollide is left unset, so dashing into this block does not break it here, unlike
        /// the game's DashBlock, which breaks when dashed into; only a call to Break removes it.
        /// </summary>
        public DashBlock(EntityData data, Vector2 offset) : base(data.Position + offset, data.Width, data.Height, true)
        {
        }

        // The block leaves; the second flag is taken and ignored.
        public void Break(Vector2 from, Vector2 direction, bool playSound = true, bool flag = true)
        {
            if (playSound)
                Audio.Play("event:/dash_block/break", Position);
            // Leaves at once with no debris, unlike the game, which scatters debris pieces as the
            // block breaks.
            RemoveSelf();
        }
    }

    public class NPC : Entity
    {
        public Sprite Sprite;
        public string IdleAnim, MoveAnim;
        public float Maxspeed;
        public bool MoveY;

        public NPC(Vector2 position) : base(position)
        {
        }
    }

    public class HeartGem : Entity
    {
        public static ParticleType P_BlueShine = new ParticleType { Color = Color.LightBlue };
        private Sprite sprite;
        private VertexLight light;
        private ParticleType shineParticle;

        public HeartGem(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            Add(sprite = GFX.SpriteBank.Create("heartgem0"));
            sprite.Play("idle");
            Add(light = new VertexLight { Color = Color.LightBlue });
            shineParticle = P_BlueShine;
        }
    }

    public class Leader : Component
    {
    }

    public class Follower : Component
    {
        public Leader Leader;
    }

    // Follows the player once touched; OnCollect marks it collected in the save and leaves.
    public class Strawberry : Entity
    {
        public bool Golden;
        public EntityID ID;
        public Follower Follower = new Follower();
        private Sprite sprite;

        public Strawberry(EntityData data, Vector2 offset, EntityID gid) : base(data.Position + offset)
        {
            ID = gid;
            Golden = data.Name == "goldenBerry";
            Collider = new Hitbox(14f, 14f, -7f, -7f);
            Add(Follower);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            Add(sprite = GFX.SpriteBank.Create(Golden ? "goldberry" : "strawberry"));
            sprite.Play("idle");
        }

        public override void Update()
        {
            base.Update();
            Player player = CollideFirst<Player>();
            if (Follower.Leader == null && player != null)
                Follower.Leader = player.Leader;
            if (Follower.Leader != null)
                Position = Follower.Leader.Entity.Position - Vector2.UnitY * 16f;
        }

        public void OnCollect()
        {
            SaveData.Instance.Strawberries.Add((SaveData.Instance.LastArea, ID));
            // Leaves at once with no collect sound or animation, unlike the game's berry, which
            // plays its collect routine before it goes.
            RemoveSelf();
        }
    }

    // IsLocked goes through its hooks; its own check: locked while the session lacks oshiro_clutter_door_open.
    public class ClutterDoor : Solid
    {
        public ClutterDoor(EntityData data, Vector2 offset, Session session) : base(data.Position + offset, data.Width, data.Height, false)
        {
        }

        public bool IsLocked(Session session)
        {
            On.Celeste.ClutterDoor.orig_IsLocked run = (self, s) => !s.GetFlag("oshiro_clutter_door_open");
            foreach (On.Celeste.ClutterDoor.hook_IsLocked hook in On.Celeste.ClutterDoor.Hooks)
            {
                On.Celeste.ClutterDoor.orig_IsLocked inner = run;
                run = (self, s) => hook(inner, self, s);
            }
            return run(this, session);
        }

        public void InstantUnlock() => Collidable = false;
    }

    public class DashListener : Component
    {
        public Action<Vector2> OnDash;
    }
}
