using System.Collections;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.BrisaniaDSides {
    partial class BeyondTheHorizonCutscene {
        /// <summary>
        /// Moves Badeline so that her drawn position goes from from to to over duration seconds.
        /// </summary>
        private IEnumerator BadelinePut(Vector2 from, Vector2 to, float duration)
        {
            Vector2 drawOffset = badeline.DrawAt(Vector2.Zero);
            for (float t = 0f; t < 1f; t += Engine.DeltaTime / duration)
            {
                badeline.Position = Vector2.Lerp(from, to, t) - drawOffset;
                yield return null;
            }
            badeline.Position = to - drawOffset;
        }
    }
    static class BadelineDummyExtensions {
        /// <summary>
        /// The point at which Badeline is drawn when she stands at at: her sprite's offset from it.
        /// </summary>
        public static Vector2 DrawAt(this BadelineDummy badeline, Vector2 at)
        {
            return at + badeline.Sprite.Position;
        }
    }
}
