// Stand-in for the mod loader: the mod's base class and lifecycle, the logger (lines on standard
// output), the preferences with their change events, and the UserData folder. Host.cs loads a mod
// from its MelonInfo attribute, as the loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Lines go to standard output only, without the timestamp and the log file the loader
            /// adds.
            /// </summary>
            public void Msg(string s) => Console.WriteLine($"[{_name}] {s}");
            public void Warning(string s) => Console.WriteLine($"[{_name}] [WARNING] {s}");
            public void Error(string s) => Console.WriteLine($"[{_name}] [ERROR] {s}");
        }
    }

    public sealed class MelonEvent<T1, T2>
    {
        private readonly List<Action<T1, T2>> _handlers = new();
        public void Subscribe(Action<T1, T2> handler) => _handlers.Add(handler);
        internal void Invoke(T1 a, T2 b) { foreach (var h in _handlers.ToArray()) h(a, b); }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;
        public MelonEvent<T, T> OnEntryValueChanged { get; } = new();

        public T Value
        {
            get => _value;
            set
            {
                T old = _value;
                _value = value;
                if (!EqualityComparer<T>.Default.Equals(old, value)) OnEntryValueChanged.Invoke(old, value);
            }
        }

        internal MelonPreferences_Entry(T value) { _value = value; }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; internal set; }
        public List<MelonPreferences_Entry> Entries { get; } = new();

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            // The entry already made under that name is handed back.
            foreach (MelonPreferences_Entry e in Entries)
                if (e.Identifier == identifier) return (MelonPreferences_Entry<T>)e;
            var entry = new MelonPreferences_Entry<T>(default_value) { Identifier = identifier, DisplayName = display_name, Description = description };
            Entries.Add(entry);
            return entry;
        }
    }

    /// <summary>
    /// Preferences live only in memory here; no preference file is read or written, unlike the
    /// loader, which keeps them in its config file.
    /// </summary>
    public static class MelonPreferences
    {
        public static List<MelonPreferences_Category> Categories { get; } = new();

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            MelonPreferences_Category c = Categories.Find(x => x.Identifier == identifier);
            if (c == null) Categories.Add(c = new MelonPreferences_Category { Identifier = identifier });
            return c;
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // UserData under the folder the game runs in; a test can point it elsewhere.
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
