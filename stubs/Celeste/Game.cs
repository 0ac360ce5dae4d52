// Stand-in for the game's save, areas, graphics banks, audio, input, settings and dialog
// (namespace Celeste): plain stores and prints, no real audio, input or drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class SaveData
    {
        public static SaveData Instance;
        public string Name = "Player";
        public AssistsData Assists;
        public AreaKey LastArea;
        public readonly List<LevelSetStats> LevelSets = new List<LevelSetStats>();
        public readonly HashSet<(AreaKey, EntityID)> Strawberries = new HashSet<(AreaKey, EntityID)>();

        public bool CheckStrawberry(AreaKey area, EntityID strawberry) => Strawberries.Contains((area, strawberry));

        public bool CheckStrawberry(EntityID strawberry) => CheckStrawberry(LastArea, strawberry);

        public LevelSetStats GetLevelSetStatsFor(string name) => LevelSets.Find(stats => stats.Name == name);

        // Runs through its hooks; its own body adds a level set, 0 unlocked, for each known area's set it lacks.
        public void AfterInitialize()
        {
            On.Celeste.SaveData.orig_AfterInitialize run = self =>
            {
                foreach (AreaData area in AreaData.Areas.Where(area => self.GetLevelSetStatsFor(area.LevelSet) == null))
                    self.LevelSets.Add(new LevelSetStats { Name = area.LevelSet });
            };
            foreach (On.Celeste.SaveData.hook_AfterInitialize hook in On.Celeste.SaveData.Hooks)
            {
                On.Celeste.SaveData.orig_AfterInitialize inner = run;
                run = self => hook(inner, self);
            }
            run(this);
        }

        public struct AssistsData
        {
            public bool Invincible;
        }
    }

    public class LevelSetStats
    {
        public string Name;
        public int UnlockedAreas;
    }

    public class AreaData
    {
        public static readonly List<AreaData> Areas = new List<AreaData>();
        public string SID;

        public string LevelSet => SID.Contains('/') ? SID.Substring(0, SID.LastIndexOf('/')) : "";

        public static AreaData Get(string sid) => Areas.Find(area => area.SID == sid);
    }

    public record struct AreaKey(int ID, int Mode);

    public record struct EntityID(string Level, int ID);

    public static class GFX
    {
        public static Atlas Game = new Atlas();
        public static SpriteBank SpriteBank = new SpriteBank();
    }

    public static class Audio
    {
        public static EventInstance Play(string path, Vector2? position = null)
        {
            // Only logs the path and returns an instance that plays nothing, ignoring the
            // position, unlike the game, which starts the FMOD event at that position.
            Engine.Commands.Log("sound " + path);
            return new EventInstance(path);
        }

        public static void Stop(EventInstance instance, bool allowFadeOut = true)
        {
            if (instance == null)
                return;
            // Only marks the instance stopped and ignores allowFadeOut, where the game stops the
            // FMOD event and fades it out when allowed.
            instance.Stopped = true;
            Engine.Commands.Log("stopped " + instance.Path);
        }
    }

    public enum RumbleStrength
    {
        Light,
        Medium
    }

    public enum RumbleLength
    {
        Medium,
        Long
    }

    public static class Input
    {
        // No device here.
        public static void Rumble(RumbleStrength strength, RumbleLength length)
        {
        }
    }

    public static class Glitch
    {
        public static float Value;
    }

    public class Settings
    {
        public static Settings Instance = new Settings();
        public bool DisableFlashes;
    }

    public static class Tags
    {
        public const int Global = 1, HUD = 2, Persistent = 4;
    }

    public enum Facings
    {
        Right = 1,
        Left = -1
    }

    // The mods' dialog: after a KEY= line, one page a line; # starts a comment.
    public static class Dialog
    {
        private static readonly Dictionary<string, List<string>> pages = new Dictionary<string, List<string>>();

        public static void Load(string file)
        {
            List<string> current = null;
            foreach (string line in File.ReadAllLines(file).Select(line => line.Trim()))
            {
                Match key = Regex.Match(line, @"^(\w+)=$");
                if (key.Success)
                    pages[key.Groups[1].Value] = current = new List<string>();
                else if (line.Length > 0 && !line.StartsWith('#'))
                    current?.Add(line);
            }
        }

        // A key with no text warns and shows [KEY].
        public static List<string> Pages(string key)
        {
            if (pages.TryGetValue(key, out List<string> text))
                return text;
            Engine.Commands.Log("warning: no dialog " + key);
            return new List<string> { "[" + key + "]" };
        }
    }

    // Prints each page; {trigger N} runs events[N] and waits for its routine; a page turns after 1 s.
    public class Textbox : Entity
    {
        public bool Opened { get; private set; } = true;
        // Set by the mods through reflection; pages turn by themselves here anyway.
        private bool autoPressContinue;
        private readonly string dialog;
        private readonly Func<IEnumerator>[] events;

        public Textbox(string dialog, params Func<IEnumerator>[] events)
        {
            this.dialog = dialog;
            this.events = events;
            Add(new Coroutine(Run()));
        }

        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events)
        {
            Textbox textbox = new Textbox(dialog, events);
            Engine.Scene.Add(textbox);
            while (textbox.Opened)
                yield return null;
        }

        private IEnumerator Run()
        {
            foreach (string page in Dialog.Pages(dialog))
            {
                Engine.Commands.Log($"say {dialog}: {Regex.Replace(page, @"\s*\{[^}]*\}\s*", " ").Trim()}");
                foreach (Match trigger in Regex.Matches(page, @"\{trigger (\d+)[^}]*\}"))
                {
                    int index = int.Parse(trigger.Groups[1].Value);
                    IEnumerator routine = index < events.Length ? events[index]() : null;
                    if (routine != null)
                        yield return routine;
                }
                yield return 1f;
            }
            Close();
        }

        internal void Close()
        {
            Opened = false;
            RemoveSelf();
        }
    }
}
