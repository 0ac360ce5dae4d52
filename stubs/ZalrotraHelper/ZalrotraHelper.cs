// Working replacement for the helper mod the files import (namespace Celeste.Mod.ZalrotraHelper),
// written from its callers: teleports, dialog pages, subtitles, and plain entities.
using System;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ZalrotraHelper
{
    public static class ZalrotraHelper
    {
        // Through Level.TeleportTo; a non-zero position puts the player there, relative to the new
        // room's top-left. No caller shows what the flags and the string mean: they are taken and ignored.
        public static void Teleport(Level level, Player player, string room, Vector2 position = default, bool flag = true,
            Player.IntroTypes intoType = Player.IntroTypes.None, bool flag2 = false, string text = "")
        {
            level.TeleportTo(player, room, intoType);
            if (position != Vector2.Zero)
                player.Position = new Vector2(level.Bounds.Left, level.Bounds.Top) + position;
        }

        // That page of the dialog's text, split into lines at {n}.
        public static string[] dialogContent(string key, int page) =>
            Dialog.Pages(key)[page].Split("{n}", StringSplitOptions.TrimEntries);
    }

    public static class SubtitleHelper
    {
        public static void DisplaySubtitle(string text, bool inBoss, bool returnLocation, bool flipLocation) =>
            Engine.Commands.Log("subtitle: " + text);
    }

    public class BadelineBoss : Entity
    {
        public BadelineBoss(Vector2 position, Vector2[] nodes, int patternIndex) : base(position)
        {
        }
    }

    public class BoostRefill : Entity
    {
        public enum BoostType
        {
            Secret
        }

        public BoostType Type;

        public BoostRefill(BoostType type, Vector2 position) : base(position)
        {
            Type = type;
        }
    }

    [CustomEntity("ZalrotraHelper/HeartOfTheStorm")]
    public class HeartOfTheStorm : Entity
    {
        public HeartOfTheStorm(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
        }
    }
}
