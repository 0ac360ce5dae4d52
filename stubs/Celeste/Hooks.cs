// Stand-in for the hook library (namespaces On.Celeste, IL.Celeste, MonoMod.Utils) and the audio
// middleware (namespaces FMOD, FMOD.Studio): the two hooks the mods add, DynData, and event instances.
using System;
using System.Collections.Generic;
using System.Reflection;
using Monocle;

namespace On.Celeste
{
    // The last hook added runs outermost; -= takes one off.
    public static class SaveData
    {
        public delegate void orig_AfterInitialize(global::Celeste.SaveData self);
        public delegate void hook_AfterInitialize(orig_AfterInitialize orig, global::Celeste.SaveData self);

        internal static readonly List<hook_AfterInitialize> Hooks = new List<hook_AfterInitialize>();

        public static event hook_AfterInitialize AfterInitialize
        {
            add => Hooks.Add(value);
            remove => Hooks.Remove(value);
        }
    }

    public static class ClutterDoor
    {
        public delegate bool orig_IsLocked(global::Celeste.ClutterDoor self, global::Celeste.Session session);
        public delegate bool hook_IsLocked(orig_IsLocked orig, global::Celeste.ClutterDoor self, global::Celeste.Session session);

        internal static readonly List<hook_IsLocked> Hooks = new List<hook_IsLocked>();

        public static event hook_IsLocked IsLocked
        {
            add => Hooks.Add(value);
            remove => Hooks.Remove(value);
        }
    }
}

namespace IL.Celeste
{
    // Only the namespace is imported by the mods; no IL hook is used.
    internal static class ILHooksNamespace
    {
    }
}

namespace MonoMod.Utils
{
    // Reads and writes the object's fields by name, private ones of its base classes included.
    public class DynData<TTarget> where TTarget : class
    {
        private readonly TTarget target;

        public DynData(TTarget obj)
        {
            target = obj;
        }

        public T Get<T>(string name) => (T)Field(name).GetValue(target);

        public void Set<T>(string name, T value) => Field(name).SetValue(target, value);

        private FieldInfo Field(string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, flags);
                if (field != null)
                    return field;
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }
    }
}

namespace FMOD
{
    public enum RESULT
    {
        OK
    }
}

namespace FMOD.Studio
{
    public enum PLAYBACK_STATE
    {
        PLAYING,
        STOPPED
    }

    // A playing sound: its timeline advances with raw time from when it started, until it is stopped.
    public class EventInstance
    {
        public readonly string Path;
        internal bool Stopped;
        private readonly float started = Engine.Scene?.RawTimeActive ?? 0f;

        public EventInstance(string path)
        {
            Path = path;
        }

        public RESULT getTimelinePosition(out int position)
        {
            position = (int)(((Engine.Scene?.RawTimeActive ?? 0f) - started) * 1000f);
            return RESULT.OK;
        }

        public RESULT getPlaybackState(out PLAYBACK_STATE state)
        {
            state = Stopped ? PLAYBACK_STATE.STOPPED : PLAYBACK_STATE.PLAYING;
            return RESULT.OK;
        }
    }
}
