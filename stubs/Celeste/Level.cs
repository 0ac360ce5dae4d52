// Stand-in for the game's level (namespace Celeste): the room being played, its map data, camera,
// zoom, backdrops, cutscene skipping and teleports. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Level : Scene
    {
        public Session Session = new Session();
        public Camera Camera = new Camera();
        public Rectangle Bounds;
        public float Zoom = 1f;
        public Vector2 ZoomFocusPoint;
        public bool PauseLock;
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public BackdropRenderer Background = new BackdropRenderer(), Foreground = new BackdropRenderer();
        public readonly List<LevelData> Map = new List<LevelData>();

        private Vector2 TopLeft => new Vector2(Bounds.Left, Bounds.Top);

        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration)
        {
            ZoomFocusPoint = screenSpaceFocusPoint;
            float from = Zoom;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration)
            {
                // The zoom moves linearly here, whereas the game eases it in and out over the
                // duration.
                Zoom = MathHelper.Lerp(from, zoom, p);
                yield return null;
            }
            Zoom = zoom;
        }

        public IEnumerator ZoomBack(float duration) => ZoomTo(ZoomFocusPoint, 1f, duration);

        public void ResetZoom() => Zoom = 1f;

        // The room's spawn point nearest to the given point.
        public Vector2 GetSpawnPoint(Vector2 from) =>
            Map.Find(room => room.Name == Session.Level).Spawns.Select(spawn => TopLeft + spawn)
                .OrderBy(spawn => (spawn - from).LengthSquared()).First();

        // Ends the running cutscene as skipped and closes any open textbox.
        public void SkipCutscene()
        {
            foreach (Textbox textbox in Entities.FindAll<Textbox>())
                textbox.Close();
            CutsceneEntity cutscene = Entities.FindAll<CutsceneEntity>().Find(entity => !entity.Ended);
            if (cutscene != null)
            {
                cutscene.WasSkipped = true;
                cutscene.EndCutscene(this);
            }
        }

        // The save keeps no completion stats here; CompleteArea reports the end.
        public void RegisterAreaComplete()
        {
        }

        /// <summary>
        /// Only logs, whereas the game runs the completion wipe and leaves the level for the area's
        /// end screen.
        /// </summary>
        public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false) => Engine.Commands.Log("area complete");

        /// <summary>
        /// introType is ignored here, unlike the game, which plays the matching intro as the player
        /// arrives.
        /// </summary>
        public void TeleportTo(Player player, string nextLevel, Player.IntroTypes introType, Vector2? nearestSpawn = null)
        {
            Vector2 offset = nearestSpawn ?? player.Position - TopLeft;
            LoadLevel(nextLevel);
            player.Position = GetSpawnPoint(TopLeft + offset);
            player.Speed = Vector2.Zero;
            // Every intro ends with the player free to move, unless a cutscene still locks it.
            player.StateMachine.State = Player.StNormal;
        }

        // Entities not tagged Global or Persistent leave, then the room's solids and entities load.
        public void LoadLevel(string name)
        {
            // Unlike the game's LoadLevel, which takes an intro type and reads the room from
            // Session.Level, this one takes the room's name and places no player.
            LevelData room = Map.Find(data => data.Name == name) ?? throw new ArgumentException("no room " + name);
            foreach (Entity entity in Entities.ToArray())
            {
                if ((entity.Tag & (Tags.Global | Tags.Persistent)) == 0)
                    Remove(entity);
            }
            Session.Level = name;
            Bounds = room.Bounds;
            foreach (Rectangle solid in room.Solids)
                Add(new Solid(TopLeft + new Vector2(solid.X, solid.Y), solid.Width, solid.Height, true));
            foreach (EntityData data in room.Entities)
                Add(CreateEntity(room, data));
            Engine.Commands.Log("room " + name);
        }

        // The mod loader's registered names first, then the plain game names the plays use.
        private Entity CreateEntity(LevelData room, EntityData data)
        {
            if (Everest.EntityLoaders.TryGetValue(data.Name, out var loader))
                return loader(this, room, TopLeft, data);
            switch (data.Name)
            {
                case "eventTrigger":
                    return new EventTrigger(data, TopLeft);
                case "dashBlock":
                    return new DashBlock(data, TopLeft);
                case "strawberry":
                case "goldenBerry":
                    return new Strawberry(data, TopLeft, new EntityID(room.Name, data.ID));
            }
            Engine.Commands.Log("warning: no entity named " + data.Name);
            return null;
        }
    }

    public class Session
    {
        public string Level;
        public AreaKey Area;
        public PlayerInventory Inventory = new PlayerInventory { Dashes = 1 };
        public readonly List<string> Flags = new List<string>();

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool setTo = true)
        {
            Flags.Remove(flag);
            if (!setTo)
                return;
            Flags.Add(flag);
            Engine.Commands.Log("flag " + flag);
        }
    }

    public struct PlayerInventory
    {
        public int Dashes;
    }

    // A room of the map; positions inside it are relative to its top-left.
    public class LevelData
    {
        public string Name;
        public Rectangle Bounds;
        public readonly List<Rectangle> Solids = new List<Rectangle>();
        public readonly List<Vector2> Spawns = new List<Vector2>();
        public readonly List<EntityData> Entities = new List<EntityData>();
    }

    public class EntityData
    {
        public string Name;
        public int ID;
        public Vector2 Position;
        public int Width, Height;
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        public string Attr(string key, string defaultValue = "") => Values.TryGetValue(key, out string value) ? value : defaultValue;
    }

    public class DisplacementRenderer
    {
        // Nothing is drawn here.
        public void AddBurst(Vector2 position, float duration, float radiusFrom, float radiusTo, float alpha = 1f, Ease.Easer alphaEaser = null, Ease.Easer radiusEaser = null)
        {
        }
    }

    public class BackdropRenderer
    {
        public readonly List<Backdrop> Backdrops = new List<Backdrop>();

        public IEnumerable<T> GetEach<T>(string tag) where T : Backdrop => Backdrops.OfType<T>().Where(backdrop => backdrop.Tags.Contains(tag));
    }

    public class Backdrop
    {
        public bool ForceVisible;
        public float FadeAlphaMultiplier = 1f;
        public readonly HashSet<string> Tags = new HashSet<string>();
    }
}
