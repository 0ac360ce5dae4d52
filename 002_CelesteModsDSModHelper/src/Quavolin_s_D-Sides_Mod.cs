/*
 * Defines three custom Celeste entities and the module that hooks the game for one of them. The
 * door subclass answers ClutterDoor.IsLocked with a session flag, but only while the module has
 * the On hook attached between Load and Unload. The heart and strawberry keep their existing
 * private sprite field and copy into it the atlas, path and animation table of a sprite created
 * from the sprite bank, then restart the current animation.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod;
using Celeste.Mod.Entities;
using MonoMod.Utils;

namespace Celeste.Mods.DSModHelper {
  /// <summary>
  /// A clutter door that uses an arbitrary flag instead of one of the clutter flags.
  /// </summary>
  [CustomEntity("DSModHelper/FlagControlledClutterDoor")]
  class FlagControlledClutterDoor : ClutterDoor {
    string FlagName;
    public FlagControlledClutterDoor(EntityData data, Vector2 offset, Session session) : base(data, offset, session) {
      FlagName = data.Attr("flag");
    }
    public static Entity Load(Level level, LevelData levelData, Vector2 offset, EntityData entityData) {
      return new FlagControlledClutterDoor(entityData, offset, level.Session);
    }
    /// <summary>
    /// For this door type, locked means the flag is unset; every other clutter door keeps the
    /// game's own check.
    /// </summary>
    public static bool IsLocked(On.Celeste.ClutterDoor.orig_IsLocked orig, ClutterDoor self, Session session) {
      if (self is FlagControlledClutterDoor door)
        return !session.GetFlag(door.FlagName);
      else
        return orig(self, session);
    }
    public override void Update() {
      // This one-argument call is the base instance method, which reaches the flag check only
      // through the hook registered in the module's Load.
      if (!IsLocked(SceneAs<Level>().Session))
        InstantUnlock();
      base.Update();
    }
  }

  /// <summary>
  /// A heart gem with a custom colour.
  /// </summary>
  [CustomEntity("DSModHelper/RecolourableHeart")]
  class RecolourableHeart : HeartGem {
    public Color Colour;
    public RecolourableHeart(EntityData data, Vector2 offset) : base(data, offset) {
      // Expects AARRGGBB hex, with an optional leading '#': "#FF3080C0" gives A=255, R=48, G=128,
      // B=192. Fewer than eight digits makes Substring throw.
      string hex = data.Attr("colour", "").TrimStart('#');
      int A = Convert.ToInt32(hex.Substring(0, 2), 16);
      int R = Convert.ToInt32(hex.Substring(2, 2), 16);
      int G = Convert.ToInt32(hex.Substring(4, 2), 16);
      int B = Convert.ToInt32(hex.Substring(6, 2), 16);
      Colour = new Color(R, G, B, A);
      Logger.Log("ADSM", $"{R}, {G}, {B}, {A}");
    }
    public override void Awake(Scene scene) {
      base.Awake(scene);
      // DynData reads and writes the base class's private fields "sprite", "light" and
      // "shineParticle" by name.
      DynData<HeartGem> instance = new DynData<HeartGem>(this);
      Sprite newSprite = GFX.SpriteBank.Create("heartgem3");
      DynData<Sprite> newSpriteData = new DynData<Sprite>(newSprite);
      Sprite oldSprite = instance.Get<Sprite>("sprite");
      DynData<Sprite> oldSpriteData = new DynData<Sprite>(oldSprite);
      // Changing the existing sprite's data, instead of swapping the object, keeps whatever
      // already holds that Sprite.
      oldSpriteData.Set<Atlas>("atlas", newSpriteData.Get<Atlas>("atlas"));
      oldSprite.Path = newSprite.Path;
      oldSpriteData.Set("animations", newSpriteData.Get<Dictionary<string, Sprite.Animation>>("animations"));
      // The tint is halfway between the colour and gray, and the light is halfway to white.
      Color tint = Color.Lerp(Colour, Color.Gray, 0.5f);
      oldSprite.SetColor(tint);
      VertexLight light = instance.Get<VertexLight>("light");
      light.Color = Color.Lerp(Colour, Color.White, 0.5f);
      ParticleType particles = new ParticleType(HeartGem.P_BlueShine);
      particles.Color = tint;
      instance.Set<ParticleType>("shineParticle", particles);
      // Stopping and replaying the same ID makes the sprite look the animation up again in the new
      // table.
      string id = oldSprite.CurrentAnimationID;
      oldSprite.Stop();
      oldSprite.Play(id, false, false);
    }
  }

  /// <summary>
  /// A strawberry with a custom sprite.
  /// </summary>
  [CustomEntity("DSModHelper/ReskinnableStrawberry")]
  class ReskinnableStrawberry : Strawberry {
    public string SpritePath;
    public ReskinnableStrawberry(EntityData data, Vector2 offset, EntityID id) : base(data, offset, id) {
      // A berry the save file already records as collected gets the ghost sprite.
      SpritePath = !SaveData.Instance.CheckStrawberry(id) ? data.Attr("sprite", "") : data.Attr("ghostSprite", "");
    }
    public override void Added(Scene scene) {
      base.Added(scene);
      DynData<Strawberry> instance = new DynData<Strawberry>(this);
      // SpritePath is a sprite bank ID, not a file path.
      Sprite newSprite = GFX.SpriteBank.Create(SpritePath);
      DynData<Sprite> newSpriteData = new DynData<Sprite>(newSprite);
      Sprite oldSprite = instance.Get<Sprite>("sprite");
      DynData<Sprite> oldSpriteData = new DynData<Sprite>(oldSprite);
      oldSpriteData.Set<Atlas>("atlas", newSpriteData.Get<Atlas>("atlas"));
      oldSprite.Path = newSprite.Path;
      oldSpriteData.Set("animations", newSpriteData.Get<Dictionary<string, Sprite.Animation>>("animations"));
      string id = oldSprite.CurrentAnimationID;
      oldSprite.Stop();
      oldSprite.Play(id, false, false);
    }
  }

  /// <summary>
  /// Module that registers the hooks used by the custom entities.
  /// </summary>
  public class DSModHelper : EverestModule {
    public static DSModHelper instance;
    public DSModHelper() {
      instance = this;
    }
    public override void Load() {
      On.Celeste.ClutterDoor.IsLocked += FlagControlledClutterDoor.IsLocked;
    }
    /// <summary>
    /// Removing the same handler that Load added keeps the hook from staying attached after unload.
    /// </summary>
    public override void Unload() {
      On.Celeste.ClutterDoor.IsLocked -= FlagControlledClutterDoor.IsLocked;
    }
  }
}
