/*
 * Map event entity that, as soon as it is added to a level, adds a HocNeFerisEnding built with
 * arguments true and false; it also holds the HocNeFerisEnding flag name as a constant.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;

namespace Celeste.Mod.BrisaniaDSides
{
    [CustomEvent("BrisaniaDSides/HocNeFerisEnding")]
    class HocNeFerisEndingEvent : Entity
    {
        public const string flag = "HocNeFerisEnding";
        public HocNeFerisEndingEvent() : base()
        {
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            Level level = scene as Level;
            level.Add(new HocNeFerisEnding(true, false));
        }
    }
}
