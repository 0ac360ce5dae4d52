using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using Monocle;
using Xunit;

// The game's state (scene, save, hooks) is static, as in the game: one play at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // A play file played through the example, keeping what it printed.
    public class Played
    {
        // A room 320x184 at (0, 0) with a floor at y 176 and the player at (40, 176).
        public const string Room = "room a 0 0 320 184\nsolid 0 176 320 8\nplayer 40 176\n";
        // The rooms the cutscenes send the player to.
        public const string Rooms = "room c07r03 400 0 320 184\nplayer 20 176\nroom c12r01 800 0 320 184\nplayer 20 176\n"
            + "room c10r01b02 1200 0 320 184\nplayer 20 176\nroom c08r01 1600 0 320 184\nsolid 0 136 320 8\nplayer 20 136\n";
        public readonly Host Host;
        private readonly StringWriter output = new StringWriter();

        public Played(string play)
        {
            Console.SetOut(output);
            Host = new Host(play);
        }

        public static Played Run(string play)
        {
            Played played = new Played(play);
            played.Host.Run();
            return played;
        }

        // An event trigger over the player's spawn.
        public static string Event(string name) => $"eventTrigger 24 144 32 32 event=BrisaniaDSides/{name}\n";

        public string Output => output + Host.Summary();

        public IEnumerable<Entity> All(string type) => Host.Level.Entities.Where(entity => entity.GetType().Name == type);

        // Runs the frames of the given seconds, reading a value after each.
        public List<T> Sample<T>(float seconds, Func<T> read)
        {
            List<T> values = new List<T>();
            for (int frame = (int)Math.Round(seconds * 60); frame > 0; frame--)
            {
                Host.Wait(1f / 60f);
                values.Add(read());
            }
            return values;
        }
    }
}
