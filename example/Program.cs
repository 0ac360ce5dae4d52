// The example: plays a play file (see README) through the mods, as the game and its mod loader would.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host host = new Host(File.ReadAllText(args[0]));
            host.Run();
            Console.Write(host.Summary());
        }
    }
}
