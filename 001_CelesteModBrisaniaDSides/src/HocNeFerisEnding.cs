/*
 * Plays an ending cutscene. It locks the player and waits for them to land. It then starts a music
 * event and shows a textbox that advances on its own. Once the music timeline reaches
 * musicStartEnd, it breaks each loaded room image into 24-pixel tiles that crumble outward, giving
 * each image one music section. Meanwhile Render fills the HUD with a rectangle that fades from
 * black to purple as the music nears that point. OnEnd restores the player, stops the music,
 * teleports to room c08r01 and sets the ending flag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Monocle;
using FMOD;
using FMOD.Studio;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides
{
    class HocNeFerisEnding : CutsceneEntity
    {
        /// <summary>
        /// One square tile of a room image, drawn on the HUD at its own position field rather than
        /// the entity's Position, so it shows up wherever the tile sat in the source image.
        /// </summary>
        public class BrokenImagePiece : Entity
        {
            public Vector2 position;
            public MTexture image;
            public Vector2 speed;
            public float breakWait = 0;
            public bool broken = false;
            public BrokenImagePiece(MTexture tex, Vector2 position)
            {
                image = tex;
                this.position = position;
                Depth = -10000;
                Tag = Tags.HUD;
            }
            /// <summary>
            /// Starts a tile falling after a delay of 0.02 to 0.04 seconds. Both speed components
            /// come from NextFloat, so they are never negative, and after normalizing and scaling
            /// the tile drifts down and to the right by about 8 pixels per frame.
            /// </summary>
            public void BeginBreak()
            {
                broken = true;
                breakWait = 0.02f + Calc.NextFloat(Calc.Random) * 0.02f;
                speed = new Vector2(Calc.NextFloat(Calc.Random), Calc.NextFloat(Calc.Random));
                speed = Calc.SafeNormalize(speed);
                speed *= 8f;
            }
            public override void Update()
            {
                // A tile sits still until BeginBreak. It then counts down breakWait, clamped at 0.
                // Only after that does it move, and by a fixed step per frame that is not scaled
                // by DeltaTime.
                if (broken)
                {
                    if (breakWait > 0)
                    {
                        // Reaching exactly 0 matters: GetCrumblingBrokenImagePiece treats a tile
                        // as able to spread only once breakWait <= 0.
                        breakWait = Calc.Max(new float[] { breakWait - Engine.DeltaTime, 0 });
                    }
                    else
                    {
                        position += speed;
                    }
                }
            }
            public override void Render()
            {
                base.Render();
                image.Draw(position);
            }
        }
        private Player player;
        private List<MTexture> textures;
        private EventInstance music;
        private List<BrokenImagePiece> pieces = new List<BrokenImagePiece>();
        private bool hathBeenPurple;
        /// <summary>
        /// Both values are compared against the FMOD timeline position, which is in milliseconds.
        /// The disintegrations start at musicStartEnd, and each image afterwards gets one
        /// musicSectionLength.
        /// </summary>
        private static int musicStartEnd = 28800;
        private static int musicSectionLength = 4114;
        /// <summary>
        /// Depth 10 puts the full-screen colour rectangle behind the tiles, which use depth -10000.
        /// Both live on the HUD layer.
        /// </summary>
        public HocNeFerisEnding(bool fadeInOnSkip = true, bool endingChapterAfter = false) : base(fadeInOnSkip, endingChapterAfter)
        {
            textures = GetTextures();
            Tag = Tags.HUD;
            Depth = 10;
        }
        /// <summary>
        /// Looks up the four room images in order. Any lookup that yields null is skipped, so the
        /// cutscene disintegrates only the images that exist.
        /// </summary>
        private List<MTexture> GetTextures()
        {
            List<MTexture> textures = new List<MTexture>();
            MTexture s1 = GFX.Game["hocneferis/room01"];
            if (s1 != null)
            {
                textures.Add(s1);
            }
            MTexture s2 = GFX.Game["hocneferis/room02"];
            if (s2 != null)
            {
                textures.Add(s2);
            }
            MTexture s3 = GFX.Game["hocneferis/room03"];
            if (s3 != null)
            {
                textures.Add(s3);
            }
            MTexture s4 = GFX.Game["hocneferis/room04"];
            if (s4 != null)
            {
                textures.Add(s4);
            }
            return textures;
        }
        /// <summary>
        /// Cuts the texture into row-major tiles, so tile (x, y) ends up at index x + y * columns.
        /// Example: a 320x180 texture with side 24 gives columns 14 and rows 8, for 112 tiles.
        /// </summary>
        public List<BrokenImagePiece> SplitTextureIntoPieces(MTexture tex, int sideLength, out int columns, out int rows)
        {
            List<BrokenImagePiece> pieces = new List<BrokenImagePiece>();
            columns = 0;
            rows = 0;
            for (int y = 0; y < tex.Height; y += sideLength)
            {
                rows++;
                // Resetting on each row leaves columns holding the count for a single row, not a
                // running total.
                columns = 0;
                for (int x = 0; x < tex.Width; x += sideLength)
                {
                    columns++;
                    Rectangle rect = new Rectangle(x, y, sideLength, sideLength);
                    pieces.Add(new BrokenImagePiece(tex.GetSubtexture(rect), new Vector2(x, y)));
                }
            }
            return pieces;
        }
        public IEnumerator DisintegrationRoutine(MTexture texture)
        {
            // Split into a bunch of BrokenImagePieces
            var level = SceneAs<Level>();
            // Replaces the shared pieces field. Cutscene later removes these exact tiles from the
            // level, and the local helpers below index into it.
            pieces = SplitTextureIntoPieces(texture, 24, out int columns, out int rows);
            pieces.ForEach(x => level.Add(x));
            // Seeds the crumble in the last column, about a third and two-thirds of the way up.
            // With 14x8 tiles: i = 111 - 14*2 = 83 (row 5), and j = 111 - 14*5 = 41 (row 2).
            int i = pieces.Count - 1 - columns * (rows / 3);
            if (i >= 0 && i < pieces.Count)
            {
                pieces[i].BeginBreak();
                int j = pieces.Count - 1 - columns * (2 * rows / 3);
                if (j >= 0 && j < pieces.Count)
                {
                    pieces[j].BeginBreak();
                }
            }
            else
            {
                // Breaks the last piece if something goes wrong
                i = pieces.Count - 1;
                pieces[i].BeginBreak();
            }
            // Each frame, every intact tile with a 4-neighbour whose delay has run out starts
            // breaking. A tile broken during this pass still has breakWait > 0, so the crack
            // advances at most one tile per delay. The routine returns once every tile has started
            // breaking, even if some are still on screen.
            while (!pieces.TrueForAll(x => x.broken))
            {
                for (int k = 0; k < pieces.Count; ++k)
                {
                    BrokenImagePiece p = pieces[k];
                    if (!p.broken)
                    {
                        List<Point> adjacentPoints = GetAdjacentPoints(k);
                        BrokenImagePiece b = GetCrumblingBrokenImagePiece(adjacentPoints);
                        if (b != null) p.BeginBreak();
                    }
                }
                yield return null;
            }
            List<Point> GetAdjacentPoints(int index)
            {
                // Turns the row-major index back into grid coordinates and drops any neighbours
                // that fall outside the grid, so edge tiles have fewer than four neighbours.
                int y = index / columns;
                int x = index % columns;
                List<Point> adjacentPoints = new List<Point>{ new Point(x + 1, y), new Point(x, y + 1), new Point(x - 1, y), new Point(x, y - 1) };
                adjacentPoints = adjacentPoints.FindAll(point => point.X < columns && point.Y < rows && point.X >= 0 && point.Y >= 0);
                return adjacentPoints;
            }
            BrokenImagePiece GetCrumblingBrokenImagePiece(List<Point> adjacentPoints)
            {
                foreach (Point point in adjacentPoints)
                {
                    BrokenImagePiece p = pieces[point.X + point.Y * columns];
                    if (p.broken && p.breakWait <= 0)
                    {
                        return p;
                    }
                }
                return null;
            }
        }
        public override void Render()
        {
            base.Render();
            Color c = Color.Black;
            // Without a music instance the screen stays black. A stopped event counts as finished
            // and gives purple.
            if (music != null)
            {
                PLAYBACK_STATE playbackState;
                RESULT result = music.getPlaybackState(out playbackState);
                if (result == RESULT.OK && playbackState == PLAYBACK_STATE.STOPPED)
                {
                    c = Color.Purple;
                }
                else
                {
                    // GetMusicTime returns -1 on failure, which lands in the black branch.
                    int time = GetMusicTime(music);
                    if (time < musicStartEnd - musicSectionLength * 2)
                    {
                        c = Color.Black;
                    }
                    else if (time < musicStartEnd)
                    {
                        // t falls from 1 to 0 over the two sections before musicStartEnd, so the
                        // colour moves from black to purple. Example: time 24686 gives t = 4114 /
                        // 8228 = 0.5, which is halfway.
                        float t = ((float)(musicStartEnd - time)) / (musicSectionLength * 2);
                        c = Color.Lerp(Color.Purple, Color.Black, t);
                    }
                    else
                    {
                        c = Color.Purple;
                    }
                }
            }
            if (!hathBeenPurple && c != Color.Black)
            {
                hathBeenPurple = true;
            }
            // Once any non-black colour has been shown, a later black, for example from a failed
            // time read, is drawn as purple so the screen does not flash back.
            if (c == Color.Black && hathBeenPurple)
            {
                c = Color.Purple;
            }
            Draw.Rect(0, 0, 1920, 1080, c);
        }
        public override void OnBegin(Level level)
        {
            player = level.Tracker.GetEntity<Player>();
            // The player must be in the dummy state before the coroutine starts so that input
            // cannot move them. Cutscene then locks the state machine.
            player.StateMachine.State = Player.StDummy;
            level.PauseLock = true;
            Add(new Coroutine(Cutscene(level), true));
        }
        private IEnumerator Cutscene(Level level)
        {
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            // Waits for the player to land before the music starts, so that all the later timing
            // is counted from touchdown.
            while (!player.OnGround(1))
            {
                yield return null;
            }
            music = Audio.Play("event:/brisania_dsides/end_of_the_universe");
            yield return 4f;
            Textbox textbox = new Textbox("brisania_dsides_finale_hocneferis_2");
            Engine.Scene.Add(textbox);
            while (textbox.Opened)
            {
                // Sets the textbox's autoPressContinue field through reflection on every frame it
                // stays open, so the dialogue advances without input.
                BrisaniaDSides.getField(textbox, "autoPressContinue").SetValue(textbox, true);
                yield return null;
            }
            int sectionEnd = musicStartEnd;
            while (GetMusicTime(music) < musicStartEnd)
            {
                yield return null;
            }
            for (int textureIndex = 0; textureIndex < textures.Count; textureIndex++)
            {
                // Section ends fall at 32914, 37028, 41142 and 45256 ms for the four images. A
                // disintegration that runs past its end skips the wait.
                sectionEnd += musicSectionLength;
                yield return DisintegrationRoutine(textures[textureIndex]);
                while (GetMusicTime(music) < sectionEnd)
                {
                    yield return null;
                }
                // The final image's tiles are left in the level, so its scattered pieces stay
                // visible for the closing five seconds.
                if (textureIndex < textures.Count - 1)
                {
                    foreach (BrokenImagePiece piece in pieces) level.Remove(piece);
                }
            }
            yield return 5f;
            EndCutscene(level);
        }
        private int GetMusicTime(EventInstance music)
        {
            int time;
            RESULT result = music.getTimelinePosition(out time);
            if (result == RESULT.OK)
            {
                return time;
            }
            return -1;
        }
        public override void OnEnd(Level level)
        {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = true;
            player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            // Rounds the player's position to whole pixels before play resumes.
            player.X = (int)player.X;
            player.Y = (int)player.Y;
            level.PauseLock = false;
            level.Camera.Position = player.CameraTarget;
            // Stops the music with a fade-out, because the cutscene can end or be skipped while it
            // is still playing.
            Audio.Stop(music, true);
            ZalrotraHelper.ZalrotraHelper.Teleport(level, player, "c08r01", new Vector2(152, 136), true, Player.IntroTypes.None, false, "");
            BrisaniaDSides.SetLevelFlag(level, HocNeFerisEndingEvent.flag);
        }
    }
}
