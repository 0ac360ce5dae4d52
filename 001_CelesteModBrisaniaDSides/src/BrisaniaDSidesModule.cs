/*
 * The Everest module holds a static instance, exposes the mod's save data and hooks save-data
 * initialization to unlock chapters of the "dsides" level set. Its static helpers are shared by
 * the event and cutscene classes. AddCutscene and the room-suffixed flag pair make a cutscene play
 * once per room in a session, while CutsceneDummify and CutsceneCleanup freeze the player before a
 * cutscene and release them after it. Reflection helpers reach non-public members of game objects.
 * DSidesSaveData casts the module's save data, so it depends on the constructor having set
 * instance.
 */
using Monocle;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoMod;
using MonoMod.Utils;
using Celeste.Mod.ZalrotraHelper;

namespace Celeste.Mod.BrisaniaDSides{
    class BrisaniaDSides : EverestModule {
        public static BrisaniaDSides instance;
        public override Type SaveDataType => typeof(BrisaniaDSidesSaveData);
        public static BrisaniaDSidesSaveData DSidesSaveData => (BrisaniaDSidesSaveData) instance._SaveData;
        public BrisaniaDSides() {
            instance = this;
        }

        public static void Log (string str) {
            Engine.Commands.Log(str);
        }
        public override void Load() {
            On.Celeste.SaveData.AfterInitialize += onSaveDataAfterInitialize;
        }
        /// <summary>
        /// Runs the original initializer first. It then raises UnlockedAreas to at least 7 when the
        /// set already has an unlocked area or its prologue map is not found. For example, 2
        /// becomes 7 and 9 stays 9; 0 stays 0 while the prologue exists.
        /// </summary>
        private static void onSaveDataAfterInitialize(On.Celeste.SaveData.orig_AfterInitialize orig, SaveData self) {
            orig.Invoke(self);
            LevelSetStats levelSetStats = self.GetLevelSetStatsFor("dsides");
            if (levelSetStats != null && (levelSetStats.UnlockedAreas > 0 || AreaData.Get("dsides/0-Prologue") == null)) {
                levelSetStats.UnlockedAreas = Math.Max(7, levelSetStats.UnlockedAreas);
            }
        }
        public override void Unload() {
            On.Celeste.SaveData.AfterInitialize -= onSaveDataAfterInitialize;
        }
        public static string FinaleGoldenFlag= "finaleGoldenGet";
        public static void AddCutscene(Level level, CutsceneEntity cutscene, string flag)
        {
            // A null flag adds the cutscene every time. Otherwise the flag is set as soon as the
            // cutscene is queued, so reloading the room in the same session skips it even if the
            // cutscene was skipped or never finished.
            if (flag == null) level.Add(cutscene);
            else if (!CheckLevelFlag(level, flag)) {
                level.Add(cutscene);
                SetLevelFlag(level, flag);
            }
        }
        public static void CutsceneDummify(Player player) {
            player.Speed = Vector2.Zero;
            player.LiftSpeed = Vector2.Zero;
            player.StateMachine.State = Player.StDummy;
            player.AutoJump = false;
            player.AutoJumpTimer = 0f;
            player.DummyAutoAnimate = true;
            player.DummyGravity = true;
            // The lock comes after the state change, so the player stays in the dummy state until
            // CutsceneCleanup unlocks it.
            player.StateMachine.Locked = true;
            player.ForceCameraUpdate = true;
            
        }
        public static void CutsceneCleanup(Level level, Player player, string flag) {
            player.StateMachine.Locked = false;
            player.ForceCameraUpdate = false;
            player.Depth = 0;
            player.Active = player.Visible = true;
            player.StateMachine.State = Player.StNormal;
            player.X = (int) player.X;
            player.Y = (int) player.Y;
            level.Camera.Position = player.CameraTarget;
            BrisaniaDSides.SetLevelFlag(level, flag);

        }

        public static bool CheckFWG() {
            // Asks the save whether the strawberry with ID 449 in room "a-00" of area 10's A-side
            // is recorded.
            return SaveData.Instance.CheckStrawberry(new AreaKey(10, 0), new EntityID("a-00", 449));
        }
        public static bool CheckLevelFlag(Level level, string flag) {
            // The key joins the flag and the room name; flag "X" in room "c07r03" becomes
            // "X__c07r03".
            return level.Session.GetFlag(flag + "__" + level.Session.Level);
        }
        public static void SetLevelFlag(Level level, string flag) {
            level.Session.SetFlag(flag + "__" + level.Session.Level);
        }
        public static void SimulateDash(Scene scene, Vector2 dashDir) {
            // Calls every tracked DashListener's OnDash with the given direction, as a dash would,
            // without moving the player; listeners with no handler are skipped.
            foreach (DashListener dashListener in scene.Tracker.GetComponents<DashListener>()) {
                if (dashListener.OnDash != null) {
                    dashListener.OnDash(dashDir);
                }
            }
        }
        /// <summary>
        /// Snaps a nearly axis-aligned direction. A component whose size is under 0.001 becomes 0,
        /// and the other becomes its sign: (0.0005, -0.9) gives (0, -1). X is checked first, and
        /// exact zeros are left alone.
        /// </summary>
        public static Vector2 CorrectDashPrecision(Vector2 dir) {
            const float Tolerancing = 0.001f;
            if (dir.X != 0f && Math.Abs(dir.X) < Tolerancing) {
                dir.X = 0f;
                dir.Y = Math.Sign(dir.Y);
            } else if (dir.Y != 0f && Math.Abs(dir.Y) < Tolerancing) {
                dir.Y = 0f;
                dir.X = Math.Sign(dir.X);
            }
            return dir;
        }
        public static List<T> entitiesOfType<T>(Scene s) where T:Entity {
            return s.Entities.FindAll<T>();
        }
        public static int SwitchCollectedCount(){
            // Counts true entries; new saves start with seven false slots.
            return BrisaniaDSides.DSidesSaveData.MindFieldSwitches.Count(x => x == true);
        }
        public static float Mod(float x, float m) {
            // Wraps x into [0, m) even when x is negative: Mod(-1, 5) = (-1 % 5 + 5) % 5 = 4.
            return (x % m + m) % m;
        }
        public static FieldInfo getField(object o, string fieldname) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // GetField returns null when no field has that name, and getField passes the null on
            // to its caller.
            return o.GetType().GetField(fieldname, flags);
        }
        public static object getFieldValue (object o, string fieldname) {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return o.GetType().GetField(fieldname, flags).GetValue(o);
        }
        public static object runMethod(object o, string methodname, object[] args){
            // Only non-public instance methods are searched, so a public method with that name is
            // not found.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
            return o.GetType().GetMethod(methodname, flags).Invoke(o, args);
        }
    }
    public class BrisaniaDSidesSaveData : EverestModuleSaveData {
        public bool[] MindFieldSwitches { get; set; } = new bool[7];
        public bool FinaleGoldenFlag { get; set; } = false;
    }

}
