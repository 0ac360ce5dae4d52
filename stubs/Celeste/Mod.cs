// Stand-in for the game's mod loader (namespaces Celeste.Mod, Celeste.Mod.Entities, Celeste.Mod.Helpers):
// modules, their save data, the log, and the registry of custom entities and events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleSaveData _SaveData;

        public virtual Type SaveDataType => null;

        public abstract void Load();

        public abstract void Unload();
    }

    public class EverestModuleSaveData
    {
    }

    public static class Logger
    {
        /// <summary>
        /// Lines go through Engine.Commands.Log and so get a game-time prefix on standard output;
        /// Everest's logger writes tagged lines to its own log instead.
        /// </summary>
        public static void Log(string tag, string str) => Engine.Commands.Log($"[{tag}] {str}");
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new List<EverestModule>();
        public static readonly Dictionary<string, Func<Level, LevelData, Vector2, EntityData, Entity>> EntityLoaders = new();
        public static readonly Dictionary<string, Func<EventTrigger, Player, string, Entity>> EventLoaders = new();

        // Makes and loads each module with new save data, and registers every custom entity and event ID.
        public static void LoadAssembly(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes())
            {
                if (type.IsSubclassOf(typeof(EverestModule)) && !type.IsAbstract)
                {
                    EverestModule module = (EverestModule)Activator.CreateInstance(type);
                    if (module.SaveDataType != null)
                        module._SaveData = (EverestModuleSaveData)Activator.CreateInstance(module.SaveDataType);
                    module.Load();
                    Modules.Add(module);
                }
                foreach (string id in type.GetCustomAttributes<CustomEntityAttribute>().SelectMany(attribute => attribute.IDs))
                    EntityLoaders[id] = EntityLoader(type);
                foreach (string id in type.GetCustomAttributes<CustomEventAttribute>().SelectMany(attribute => attribute.IDs))
                    EventLoaders[id] = EventLoader(type);
            }
        }

        // A static Load(Level, LevelData, Vector2, EntityData), else the first constructor the loader takes.
        private static Func<Level, LevelData, Vector2, EntityData, Entity> EntityLoader(Type type)
        {
            MethodInfo load = type.GetMethod("Load", new[] { typeof(Level), typeof(LevelData), typeof(Vector2), typeof(EntityData) });
            if (load != null && load.IsStatic)
                return (level, room, offset, data) => (Entity)load.Invoke(null, new object[] { level, room, offset, data });
            if (type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) }) != null)
                return (level, room, offset, data) => (Entity)Activator.CreateInstance(type, data, offset, new EntityID(room.Name, data.ID));
            if (type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) }) != null)
                return (level, room, offset, data) => (Entity)Activator.CreateInstance(type, data, offset);
            if (type.GetConstructor(new[] { typeof(Vector2) }) != null)
                return (level, room, offset, data) => (Entity)Activator.CreateInstance(type, data.Position + offset);
            return (level, room, offset, data) => (Entity)Activator.CreateInstance(type);
        }

        // A static Load(EventTrigger, Player, string), else a constructor (EventTrigger, Player, string) or ().
        private static Func<EventTrigger, Player, string, Entity> EventLoader(Type type)
        {
            Type[] parameters = { typeof(EventTrigger), typeof(Player), typeof(string) };
            MethodInfo load = type.GetMethod("Load", parameters);
            if (load != null && load.IsStatic)
                return (trigger, player, id) => (Entity)load.Invoke(null, new object[] { trigger, player, id });
            if (type.GetConstructor(parameters) != null)
                return (trigger, player, id) => (Entity)Activator.CreateInstance(type, trigger, player, id);
            return (trigger, player, id) => (Entity)Activator.CreateInstance(type);
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute
    {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEventAttribute : Attribute
    {
        public string[] IDs;

        public CustomEventAttribute(params string[] ids)
        {
            IDs = ids;
        }
    }
}

namespace Celeste.Mod.Helpers
{
    // Only the namespace is imported by the mods; none of its helpers are called.
    internal static class HelpersNamespace
    {
    }
}
