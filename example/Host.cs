// The host's part: loads the mods as the mod loader does, builds the save and the map from a play
// file, plays its moves frame by frame and sums up what happened.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Example
{
    /// <summary>
    /// Each play builds its state in the constructor, which must run before Run, Move or Summary;
    /// all three act through the engine's static scene, save and settings rather than through
    /// fields of their own.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Static, so the mods load once per process even when several hosts are built; assemblies,
        /// dialog and textures stay in place for later hosts.
        /// </summary>
        private static bool modsLoaded;
        public readonly Level Level = new Level();
        /// <summary>
        /// Set only at the end of the constructor, after the first room has loaded.
        /// </summary>
        public readonly Player Player;
        /// <summary>
        /// Whole move lines in play-file order, parsed only when Run replays them, so a malformed
        /// move fails then and not while loading.
        /// </summary>
        private readonly List<string> moves = new List<string>();

        /// <summary>
        /// Engine time rate, glitch, settings, save, areas and module save data are reset on every
        /// call, so a second host starts fresh except for the already loaded mods.
        /// </summary>
        public Host(string play)
        {
            // Makes float.Parse read "1.5" with a dot, and makes Summary print dots, whatever the
            // machine's locale.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            LoadMods();
            Engine.TimeRate = 1f;
            Glitch.Value = 0f;
            Settings.Instance = new Settings();
            SaveData.Instance = new SaveData();
            AreaData.Areas.Clear();
            foreach (EverestModule module in Everest.Modules.Where(module => module.SaveDataType != null))
                module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
            // Stays null until the first room line, so a solid, player or entity line before any
            // room throws NullReferenceException.
            LevelData room = null;
            foreach (string line in play.Split('\n'))
            {
                string[] w = Words(line);
                if (w.Length == 0)
                    continue;
                switch (w[0])
                {
                    case "save": SaveData.Instance.Name = w[1]; break;
                    case "levelset": SaveData.Instance.LevelSets.Add(new LevelSetStats { Name = w[1], UnlockedAreas = int.Parse(w[2]) }); break;
                    case "area": AreaData.Areas.Add(new AreaData { SID = w[1] }); break;
                    // Pairs the entity with SaveData.Instance.LastArea, which the constructor
                    // never sets, so every collected line uses that default key.
                    case "collected": SaveData.Instance.Strawberries.Add((SaveData.Instance.LastArea, new EntityID(w[1], int.Parse(w[2])))); break;
                    // Any second word other than "off" turns flashes on.
                    case "flashes": Settings.Instance.DisableFlashes = w[1] == "off"; break;
                    case "backdrop": Level.Foreground.Backdrops.Add(new Backdrop()); Level.Foreground.Backdrops.Last().Tags.Add(w[1]); break;
                    case "room": Level.Map.Add(room = new LevelData { Name = w[1], Bounds = new Rectangle(int.Parse(w[2]), int.Parse(w[3]), int.Parse(w[4]), int.Parse(w[5])) }); break;
                    case "solid": room.Solids.Add(new Rectangle(int.Parse(w[1]), int.Parse(w[2]), int.Parse(w[3]), int.Parse(w[4]))); break;
                    case "player": room.Spawns.Add(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); break;
                    case "wait": case "walk": case "dash": case "skip": moves.Add(line); break;
                    // Any other first word names an entity; IDs count from 1 within each room, so
                    // the third entity line of a room gets ID 3, which a "collected ROOM 3" line
                    // can match.
                    default: room.Entities.Add(EntityData(w, room.Entities.Count + 1)); break;
                }
            }
            Engine.Scene = Level;
            // Runs after the whole play is read, so its hooks and its own body see the play's
            // areas and level sets.
            SaveData.Instance.AfterInitialize();
            // Starts in the first room line of the play; a play with no room throws here.
            Level.LoadLevel(Level.Map[0].Name);
            // Spawns are relative to the room, so a room at (320, 0) with "player 16 40" places
            // her at (336, 40). She is added after LoadLevel, whose removal pass would otherwise
            // take her out unless she carried the Global or Persistent tag.
            Level.Add(Player = new Player(new Vector2(Level.Bounds.Left, Level.Bounds.Top) + Level.Map[0].Spawns[0]));
        }

        // NAME X Y [W H] [key=value ...]
        private static EntityData EntityData(string[] w, int id)
        {
            EntityData data = new EntityData { Name = w[0], ID = id, Position = new Vector2(float.Parse(w[1]), float.Parse(w[2])) };
            int attributes = 3;
            // W and H are read only when there are at least five words and the fourth has no '='.
            // "dashBlock 8 16 24 8 a=b" gets a 24 by 8 box and attributes from the sixth word;
            // "strawberry 8 16 a=b" has attributes from the fourth. A lone fourth word such as
            // "24" is taken as an attribute and throws for lack of a value.
            if (w.Length > 4 && !w[3].Contains('='))
            {
                data.Width = int.Parse(w[3]);
                data.Height = int.Parse(w[4]);
                attributes = 5;
            }
            // Splits at the first '=' only, so "event=a=b" stores "a=b" under "event"; a repeated
            // key keeps its last value.
            foreach (string[] pair in w.Skip(attributes).Select(pair => pair.Split('=', 2)))
                data.Values[pair[0]] = pair[1];
            return data;
        }

        // Each mod folder's everest.yaml names its DLL; a mod loads after its dependencies, then its
        // dialog and gameplay textures become the game's.
        private static void LoadMods()
        {
            if (modsLoaded)
                return;
            modsLoaded = true;
            string root = AppContext.BaseDirectory;
            // Climbs from the build output to the first folder holding stubs; if no ancestor has
            // one, the path runs out to null and the next Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root));
            // Candidate mods are the subfolders of that root and of stubs that hold an
            // everest.yaml.
            var pending = Directory.GetDirectories(root).Concat(Directory.GetDirectories(Path.Combine(root, "stubs")))
                .Where(dir => File.Exists(Path.Combine(dir, "everest.yaml")))
                .Select(dir => (dir, yaml: File.ReadAllText(Path.Combine(dir, "everest.yaml")))).ToList();
            HashSet<string> loaded = new HashSet<string>();
            while (pending.Count > 0)
            {
                // Takes the first pending mod whose dependencies, every Name after its first, are
                // already loaded, so a mod with none qualifies at once. A dependency that no
                // folder provides, or a cycle, leaves no candidate, and First throws
                // InvalidOperationException.
                var mod = pending.First(m => Names(m.yaml).Skip(1).All(loaded.Contains));
                pending.Remove(mod);
                // The DLL is the first "DLL:" value in the yaml, taken relative to the mod's
                // folder.
                Everest.LoadAssembly(Assembly.LoadFrom(Path.Combine(mod.dir, Regex.Match(mod.yaml, @"DLL:\s*(\S+)").Groups[1].Value)));
                loaded.Add(Names(mod.yaml).First());
                string dialog = Path.Combine(mod.dir, "Dialog", "English.txt");
                // Keys already loaded from an earlier mod's dialog are replaced by a later mod's.
                if (File.Exists(dialog))
                    Dialog.Load(dialog);
                string gameplay = Path.Combine(mod.dir, "Graphics", "Atlases", "Gameplay");
                if (!Directory.Exists(gameplay))
                    continue;
                foreach (string png in Directory.GetFiles(gameplay, "*.png", SearchOption.AllDirectories))
                {
                    byte[] header = File.ReadAllBytes(png);
                    // The key is the path below Gameplay without ".png" and with forward slashes,
                    // so Gameplay\objects\x.png becomes "objects/x". Width and height are the
                    // big-endian integers at bytes 16 and 20, where a PNG's IHDR chunk keeps them,
                    // after the 8-byte signature and the chunk's length and type.
                    GFX.Game.Textures[Path.GetRelativePath(gameplay, png)[..^4].Replace('\\', '/')] =
                        new MTexture(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
                }
            }
        }

        // The mod's own name first, then its dependencies'.
        private static IEnumerable<string> Names(string yaml) => Regex.Matches(yaml, @"Name:\s*(\S+)").Select(match => match.Groups[1].Value);

        // A # that begins a word starts a comment.
        private static string[] Words(string line) =>
            Regex.Replace(line, @"(^|\s)#.*", "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

        public void Run()
        {
            foreach (string line in moves)
                Move(line);
        }

        // wait SECONDS | walk X | dash DX DY | skip
        public void Move(string line)
        {
            // A line with no words would throw at w[0]; an unknown first word does nothing.
            string[] w = Words(line);
            switch (w[0])
            {
                case "wait": Wait(float.Parse(w[1])); break;
                case "walk": Walk(Level.Bounds.Left + float.Parse(w[1])); break;
                case "dash": Dash(new Vector2(float.Parse(w[1]), float.Parse(w[2]))); break;
                // The game reads the skip during a frame, so its end-of-frame actions run before the next frame's removes.
                case "skip": Level.SkipCutscene(); Level.EndOfFrame(); break;
            }
        }

        public void Wait(float seconds)
        {
            // Counts raw frames, so the time rate does not change how many frames run. With a
            // RawDeltaTime of 1/60 s, 0.15 s gives 9 frames; zero or negative seconds run none.
            for (int frame = (int)Math.Round(seconds / Engine.RawDeltaTime); frame > 0; frame--)
                Engine.Update();
        }

        // Runs at 90 px/s while the player is free to move.
        private void Walk(float x)
        {
            // Stops within half a pixel of the target, when the player leaves the normal state, as
            // in a cutscene, or when a frame's update left her speed at zero.
            while (Math.Abs(x - Player.X) > 0.5f && Player.StateMachine.State == Player.StNormal)
            {
                // Limited to the remaining distance per frame so the last step lands rather than
                // overshoots: 1 px away at 1/60 s gives 60 px/s instead of 90.
                Player.Speed.X = Math.Sign(x - Player.X) * Math.Min(90f, Math.Abs(x - Player.X) / Engine.DeltaTime);
                Engine.Update();
                if (Player.Speed.X == 0f)
                    break;
            }
            // Cleared so the player does not keep drifting through later waits.
            Player.Speed.X = 0f;
        }

        // 240 px/s for 0.15 s; the player calls OnDashCollide of a Solid it meets.
        private void Dash(Vector2 direction)
        {
            // A refused dash spends nothing and leaves the state untouched.
            if (Player.Dashes <= 0 || Player.StateMachine.State != Player.StNormal)
            {
                Engine.Commands.Log("warning: the player cannot dash");
                return;
            }
            Player.Dashes--;
            Player.StateMachine.State = Player.StDash;
            // The direction is normalised, so "dash 1 1" gives about (169.7, 169.7); "dash 0 0"
            // gives NaN components.
            Player.Speed = Vector2.Normalize(direction) * 240f;
            Wait(0.15f);
            // Something during the dash set another state, such as a cutscene taking over, so that
            // state and speed are left as they are.
            if (Player.StateMachine.State != Player.StDash)
                return;
            Player.StateMachine.State = Player.StNormal;
            Player.Speed = Vector2.Zero;
        }

        public string Summary()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine($"time {Level.RawTimeActive:0.00} room {Level.Session.Level} timerate {Engine.TimeRate} zoom {Level.Zoom} pauselock {Level.PauseLock} glitch {Glitch.Value}");
            s.AppendLine($"player {At(Player)} state {Player.StateMachine.State} dashes {Player.Dashes}");
            s.AppendLine("flags " + string.Join(" ", Level.Session.Flags));
            SaveData save = SaveData.Instance;
            // Strawberries print as room:ID only; their area key is left out.
            s.AppendLine($"save {save.Name} levelsets {string.Join(" ", save.LevelSets.Select(set => set.Name + "=" + set.UnlockedAreas))}"
                + $" strawberries {string.Join(" ", save.Strawberries.Select(berry => berry.Item2.Level + ":" + berry.Item2.ID))}");
            foreach (EverestModule module in Everest.Modules.Where(module => module._SaveData != null))
                s.AppendLine($"module {module.GetType().Name} " + string.Join(" ", module._SaveData.GetType().GetProperties()
                    .Select(p => p.Name + "=" + (p.GetValue(module._SaveData) is bool[] values ? string.Join(",", values) : p.GetValue(module._SaveData)))));
            foreach (Backdrop backdrop in Level.Foreground.Backdrops)
                s.AppendLine($"backdrop {string.Join(",", backdrop.Tags)} visible {backdrop.ForceVisible} alpha {backdrop.FadeAlphaMultiplier}");
            // Compares exact types, so subclasses of Solid such as DashBlock and ClutterDoor are
            // still listed; only the room's plain solids are left out.
            foreach (Entity entity in Level.Entities.Where(entity => entity != Player && entity.GetType() != typeof(Solid)))
            {
                s.Append($"entity {entity.GetType().Name} {At(entity)}");
                s.Append((entity.Tag & Tags.Global) != 0 ? " global" : "").Append((entity.Tag & Tags.Persistent) != 0 ? " persistent" : "");
                foreach (Sprite sprite in entity.Components.OfType<Sprite>())
                    s.Append($" sprite {sprite.Path} ({sprite.CurrentAnimationID}) colour {sprite.Color}");
                foreach (VertexLight light in entity.Components.OfType<VertexLight>())
                    s.Append($" light {light.Color}");
                // Ends the entity's line, noting when it no longer collides.
                s.AppendLine(entity.Collidable ? "" : " not collidable");
            }
            return s.ToString();
        }

        // Relative to the room's top-left, as in the play file.
        private string At(Entity entity) => $"({entity.X - Level.Bounds.Left:0.##}, {entity.Y - Level.Bounds.Top:0.##})";
    }
}
