// Stand-in for the game's engine (namespace Monocle): the frame loop, scenes, entities, components
// and coroutines the mods call, doing plainly what they rely on. It is no renderer: drawing does nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Monocle
{
    public static class Engine
    {
        public static Scene Scene;
        public static float RawDeltaTime = 1f / 60f;
        public static float TimeRate = 1f;
        public static float DeltaTime => RawDeltaTime * TimeRate;
        public static Commands Commands = new Commands();

        // One frame: the scene's update, its end-of-frame actions, then its render.
        public static void Update()
        {
            Scene.Update();
            Scene.EndOfFrame();
            // In Monocle, rendering belongs to the game's separate draw call, not to Update.
            Scene.Render();
        }
    }

    public class Commands
    {
        // Prints one line, prefixed with the game time.
        public void Log(object obj)
        {
            float time = Engine.Scene?.RawTimeActive ?? 0f;
            // Monocle's Commands.Log adds the line to the in-game debug console; this stub prints
            // it to standard output, prefixed with RawTimeActive to two decimals, or 0 when no
            // scene is set.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[{0:0.00}] {1}", time, obj));
        }
    }

    public class Scene
    {
        public EntityList Entities;
        public Tracker Tracker;
        public float RawTimeActive;
        public event Action OnEndOfFrame;

        public Scene()
        {
            Entities = new EntityList(this);
            Tracker = new Tracker(this);
        }

        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);

        public virtual void Update()
        {
            // Monocle updates the lists and advances the scene timers in BeforeUpdate, before any
            // entity runs; here RawTimeActive grows only after the entities have updated.
            Entities.UpdateLists();
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Active)
                    entity.Update();
            }
            RawTimeActive += Engine.RawDeltaTime;
        }

        public void EndOfFrame()
        {
            Action actions = OnEndOfFrame;
            OnEndOfFrame = null;
            actions?.Invoke();
        }

        public virtual void Render()
        {
            foreach (Entity entity in Entities.ToArray())
            {
                if (entity.Visible)
                    entity.Render();
            }
        }
    }

    // Adds and removes wait for the start of the next update; an entity added from Added joins the same pass.
    public class EntityList : IEnumerable<Entity>
    {
        private readonly Scene scene;
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Entity> adding = new List<Entity>();
        private readonly List<Entity> removing = new List<Entity>();

        public EntityList(Scene scene)
        {
            this.scene = scene;
        }

        public void Add(Entity entity)
        {
            if (entity != null && !adding.Contains(entity) && !entities.Contains(entity))
                adding.Add(entity);
        }

        public void Remove(Entity entity)
        {
            if (adding.Remove(entity))
                return;
            if (entities.Contains(entity) && !removing.Contains(entity))
                removing.Add(entity);
        }

        public void UpdateLists()
        {
            foreach (Entity entity in removing.ToArray())
            {
                entities.Remove(entity);
                entity.Removed(scene);
            }
            removing.Clear();
            List<Entity> added = new List<Entity>();
            while (adding.Count > 0)
            {
                Entity entity = adding[0];
                adding.RemoveAt(0);
                entities.Add(entity);
                added.Add(entity);
                entity.Added(scene);
            }
            foreach (Entity entity in added)
                entity.Awake(scene);
        }

        public List<T> FindAll<T>() where T : Entity => entities.OfType<T>().ToList();

        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // A plain search of the scene's entities; [Tracked] is not enforced.
    public class Tracker
    {
        private readonly Scene scene;

        public Tracker(Scene scene)
        {
            this.scene = scene;
        }

        public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();

        public List<Component> GetComponents<T>() where T : Component =>
            scene.Entities.SelectMany(entity => entity.Components).Where(component => component is T).ToList();
    }

    public class Hitbox
    {
        public float Width, Height;
        public Vector2 Position;

        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }
    }

    public class Entity
    {
        public Vector2 Position;
        public Hitbox Collider;
        public int Depth;
        public int Tag;
        public bool Active = true, Visible = true, Collidable = true;
        public Scene Scene;
        public readonly List<Component> Components = new List<Component>();

        public Entity(Vector2 position)
        {
            Position = position;
        }

        public Entity() : this(Vector2.Zero)
        {
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => Collider?.Width ?? 0f;
        public float Height => Collider?.Height ?? 0f;
        public float Left => X + (Collider?.Position.X ?? 0f);
        public float Top => Y + (Collider?.Position.Y ?? 0f);
        public float Right => Left + Width;
        public float Bottom => Top + Height;
        public Vector2 Center => new Vector2(Left + Width / 2f, Top + Height / 2f);
        public float CenterX => Center.X;
        public Vector2 CenterPosition => Center;

        public void Add(Component component)
        {
            Components.Add(component);
            component.Entity = this;
        }

        public void Remove(Component component)
        {
            Components.Remove(component);
            component.Entity = null;
        }

        public virtual void Added(Scene scene)
        {
            // Monocle's Entity.Added also tells each component that its entity was added; here
            // only Scene is set.
            Scene = scene;
        }

        public virtual void Removed(Scene scene)
        {
            Scene = null;
        }

        public virtual void Awake(Scene scene)
        {
        }

        public virtual void Update()
        {
            foreach (Component component in Components.ToArray())
            {
                if (component.Active && component.Entity == this)
                    component.Update();
            }
        }

        /// <summary>
        /// Nothing is drawn here; Monocle's Entity.Render renders each visible component.
        /// </summary>
        public virtual void Render()
        {
        }

        public void RemoveSelf() => Scene?.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        public bool CollideCheck(Entity other) =>
            Collider != null && other.Collider != null && other != this
            && Left < other.Right && Right > other.Left && Top < other.Bottom && Bottom > other.Top;

        public T CollideFirst<T>() where T : Entity =>
            Scene?.Entities.OfType<T>().FirstOrDefault(entity => entity.Collidable && CollideCheck(entity));

        public bool CollideCheck<T>(Vector2 at) where T : Entity
        {
            Vector2 was = Position;
            Position = at;
            bool hit = CollideFirst<T>() != null;
            Position = was;
            return hit;
        }
    }

    public class Component
    {
        public Entity Entity;
        public bool Active = true, Visible = true;

        public virtual void Update()
        {
        }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    // Runs one step a frame: a float or int waits that many scaled seconds, an IEnumerator runs to its end first.
    public class Coroutine : Component
    {
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private readonly bool removeOnComplete;
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true)
        {
            enumerators.Push(functionCall);
            this.removeOnComplete = removeOnComplete;
        }

        public override void Update()
        {
            if (waitTimer > 0f)
            {
                waitTimer -= Engine.DeltaTime;
                return;
            }
            IEnumerator now = enumerators.Peek();
            if (now.MoveNext())
            {
                if (now.Current is int wholeSeconds)
                    waitTimer = wholeSeconds;
                else if (now.Current is float seconds)
                    waitTimer = seconds;
                else if (now.Current is IEnumerator inner)
                    enumerators.Push(inner);
            }
            else
            {
                enumerators.Pop();
                if (enumerators.Count > 0)
                    return;
                Active = false;
                if (removeOnComplete)
                    RemoveSelf();
            }
        }
    }

    public static class Calc
    {
        public static Random Random = new Random();

        public static float Approach(float val, float target, float maxMove) =>
            val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

        public static float NextFloat(this Random random) => (float)random.NextDouble();

        public static Vector2 SafeNormalize(Vector2 vec) => vec == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vec);

        public static float Max(params float[] values) => values.Max();
    }

    public static class Ease
    {
        public delegate float Easer(float t);

        public static readonly Easer QuadOut = t => 1f - (1f - t) * (1f - t);
    }

    public static class Draw
    {
        // Nothing is drawn here.
        public static void Rect(float x, float y, float width, float height, Color color)
        {
        }
    }

    public class MTexture
    {
        public int Width, Height;

        public MTexture(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public MTexture GetSubtexture(Rectangle clip) =>
            new MTexture(Math.Min(clip.Width, Width - clip.X), Math.Min(clip.Height, Height - clip.Y));

        // Nothing is drawn here.
        public void Draw(Vector2 position)
        {
        }
    }

    public class Image : Component
    {
        public MTexture Texture;
        public Vector2 Position;
        public Vector2 Scale = Vector2.One;
        public Color Color = Color.White;

        public Image(MTexture texture)
        {
            Texture = texture;
        }

        public float Width => Texture.Width;
        public float Height => Texture.Height;
    }

    public class Sprite : Image
    {
        public string Path;
        public string CurrentAnimationID = "";
        private Atlas atlas;
        private Dictionary<string, Animation> animations = new Dictionary<string, Animation> { ["idle"] = new Animation() };

        public Sprite(Atlas atlas, string path) : base(null)
        {
            this.atlas = atlas;
            Path = path;
        }

        /// <summary>
        /// Only the ID is stored: restart and randomizeFrame are ignored, and an ID with no
        /// animation is accepted, where Monocle's Sprite.Play throws.
        /// </summary>
        public void Play(string id, bool restart = false, bool randomizeFrame = false) => CurrentAnimationID = id;

        public void Stop() => CurrentAnimationID = "";

        public void SetColor(Color color) => Color = color;

        public class Animation
        {
        }
    }

    public class Atlas
    {
        public readonly Dictionary<string, MTexture> Textures = new Dictionary<string, MTexture>();

        // The texture, or null with a warning when it is missing.
        public MTexture this[string id]
        {
            get
            {
                if (Textures.TryGetValue(id, out MTexture texture))
                    return texture;
                Engine.Commands.Log("warning: no texture " + id);
                return null;
            }
        }
    }

    public class SpriteBank
    {
        public Sprite Create(string id) => new Sprite(Celeste.GFX.Game, id);
    }

    public class VertexLight : Component
    {
        public Color Color = Color.White;
    }

    public class ParticleType
    {
        public Color Color;

        public ParticleType()
        {
        }

        public ParticleType(ParticleType copyFrom)
        {
            Color = copyFrom.Color;
        }
    }

    // While Locked, setting State changes nothing.
    public class StateMachine
    {
        private int state;
        public bool Locked;

        /// <summary>
        /// State is a plain number here: Monocle's StateMachine also runs the end and begin
        /// callbacks set for the old and new states, and this stub has no callbacks.
        /// </summary>
        public int State
        {
            get => state;
            set
            {
                if (!Locked)
                    state = value;
            }
        }
    }

    public class Camera
    {
        public Vector2 Position;
        public float X => Position.X;
        public float Y => Position.Y;
    }
}
